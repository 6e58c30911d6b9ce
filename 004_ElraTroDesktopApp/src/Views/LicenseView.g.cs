using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views
{
    public partial class LicenseView : UserControl
    {
        private void BuildContent()
        {
            var card = new StackPanel { Spacing = 16 };
            card.Children.Add(BuildHeader());
            card.Children.Add(BuildStatus());
            card.Children.Add(BuildDetails());
            card.Children.Add(BuildMobileDevices());
            card.Children.Add(BuildMessage());
            card.Children.Add(BuildActivation());
            card.Children.Add(BuildOffline());
            card.Children.Add(BuildActions());
            card.Children.Add(new ProgressBar
            {
                IsIndeterminate = true,
                [!Visual.IsVisibleProperty] = new Binding("IsBusy"),
                Height = 4
            });

            Content = new Border
            {
                Background = FindBrush("Paper"),
                Padding = new Thickness(24),
                Child = new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = new Grid
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Width = 760,
                        Children =
                        {
                            new Border
                            {
                                Classes = { "card" },
                                Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                Padding = new Thickness(28),
                                CornerRadius = new CornerRadius(12),
                                Child = card
                            }
                        }
                    }
                }
            };
        }

        private Control BuildHeader()
        {
            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 4,
                        Children =
                        {
                            new TextBlock { Text = "License", Classes = { "h1" } },
                            new TextBlock
                            {
                                TextWrapping = TextWrapping.Wrap,
                                Text = "Who this copy of ElraTro is licensed to, and this computer's activation.",
                                Classes = { "subtitle" }
                            }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        VerticalAlignment = VerticalAlignment.Top,
                        Children =
                        {
                            new Button
                            {
                                Classes = { "secondary" },
                                Content = "Contact support",
                                [!Button.CommandProperty] = new Binding("OpenSupportCommand")
                            },
                            new Button
                            {
                                Classes = { "secondary" },
                                Content = "✕ Close",
                                [!Button.CommandProperty] = new Binding("CloseCommand"),
                                [!Visual.IsVisibleProperty] = new Binding("CanClose")
                            }
                        }
                    }
                }
            };
        }

        private Control BuildStatus()
        {
            return new Border
            {
                [!Border.BackgroundProperty] = new Binding("StatusBackground"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 12, 14, 12),
                Child = new StackPanel
                {
                    Spacing = 3,
                    Children =
                    {
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("StatusTitle"),
                            FontWeight = FontWeight.Bold,
                            FontSize = 14,
                            [!TextBlock.ForegroundProperty] = new Binding("StatusForeground")
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("StatusMessage"),
                            [!TextBlock.ForegroundProperty] = new Binding("StatusForeground"),
                            TextWrapping = TextWrapping.Wrap
                        }
                    }
                }
            };
        }

        private Control BuildDetails()
        {
            var details = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("150,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto")
            };
            details.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("k"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, FindBrush("InkMuted")),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 3, 0, 3))
                }
            });
            details.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("v"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.ForegroundProperty, FindBrush("Ink")),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 3, 0, 3)),
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
                }
            });

            AddDetailRow(details, 0, "Licensed to", "Customer");
            AddDetailRow(details, 1, "Edition", "Edition");
            AddDetailRow(details, 2, "Allows", "Limits");
            AddDetailRow(details, 3, "Valid until", "ValidUntil");
            AddDetailRow(details, 4, "Updates until", "SupportUntil");
            AddDetailRow(details, 5, "License key", "LicenseKey").FontFamily = new FontFamily("Consolas");
            AddDetailRow(details, 6, "This computer", "Computer");
            AddDetailRow(details, 7, "Last confirmed", "LastConfirmed");

            return new Border
            {
                Background = FindBrush("SurfaceSoft"),
                BorderBrush = FindBrush("Line"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                [!Visual.IsVisibleProperty] = new Binding("HasLicense"),
                Child = details
            };
        }

        private static TextBlock AddDetailRow(Grid grid, int row, string label, string path)
        {
            grid.Children.Add(new TextBlock { Classes = { "k" }, [Grid.RowProperty] = row, Text = label });
            var value = new TextBlock
            {
                Classes = { "v" },
                [Grid.RowProperty] = row,
                [Grid.ColumnProperty] = 1,
                [!TextBlock.TextProperty] = new Binding(path)
            };
            grid.Children.Add(value);
            return value;
        }

        private Control BuildMobileDevices()
        {
            return new Border
            {
                Background = FindBrush("SurfaceSoft"),
                BorderBrush = FindBrush("Line"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                [!Visual.IsVisibleProperty] = new Binding("HasLicense"),
                Child = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            Children =
                            {
                                new StackPanel
                                {
                                    Spacing = 2,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            Text = "Mobile devices",
                                            FontWeight = FontWeight.Bold,
                                            Foreground = FindBrush("Ink")
                                        },
                                        new TextBlock
                                        {
                                            Text = "Phones and POS terminals signed in with the ConnectERP app. Remove one that is no longer used to free its place.",
                                            TextWrapping = TextWrapping.Wrap,
                                            Foreground = FindBrush("InkSoft")
                                        }
                                    }
                                },
                                new Button
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "secondary" },
                                    Content = "Show phones",
                                    [!Button.CommandProperty] = new Binding("LoadMobileDevicesCommand"),
                                    VerticalAlignment = VerticalAlignment.Top,
                                    [ToolTip.TipProperty] = "Needs a signed-in administrator (Users: manage)."
                                }
                            }
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("MobileUsage"),
                            FontWeight = FontWeight.SemiBold,
                            Foreground = FindBrush("Ink"),
                            [!Visual.IsVisibleProperty] = new Binding("ShowMobileDevices")
                        },
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("MobileDevices"),
                            [!Visual.IsVisibleProperty] = new Binding("ShowMobileDevices"),
                            ItemTemplate = new FuncDataTemplate<MobileDeviceRow>((_, _) => BuildMobileDeviceRow())
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("MobileMessage"),
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = FindBrush("InkSoft"),
                            [!Visual.IsVisibleProperty] = new Binding("MobileMessage") { Converter = ObjectConverters.IsNotNull }
                        }
                    }
                }
            };
        }

        private Control BuildMessage()
        {
            return new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8, 12, 8),
                [!Border.BackgroundProperty] = new Binding("ResultBackground"),
                [!Visual.IsVisibleProperty] = new Binding("ResultMessage") { Converter = ObjectConverters.IsNotNull },
                Child = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("ResultMessage"),
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = FontWeight.SemiBold,
                    [!TextBlock.ForegroundProperty] = new Binding("ResultForeground")
                }
            };
        }

        private Control BuildActivation()
        {
            return new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Activate with a license key",
                        FontWeight = FontWeight.Bold,
                        Foreground = FindBrush("Ink")
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new TextBox
                            {
                                [!TextBox.TextProperty] = new Binding("NewKey"),
                                Watermark = "ERPC-XXXXX-XXXXX-XXXXX-XXXXX",
                                FontFamily = new FontFamily("Consolas"),
                                FontSize = 15
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 1,
                                Margin = new Thickness(8, 0, 0, 0),
                                Classes = { "primary" },
                                Content = "Activate",
                                [!Button.CommandProperty] = new Binding("ActivateCommand"),
                                [!InputElement.IsEnabledProperty] = new Binding("!IsBusy")
                            }
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                        Children =
                        {
                            new TextBox
                            {
                                [Grid.ColumnProperty] = 0,
                                [!TextBox.TextProperty] = new Binding("ContactName"),
                                Watermark = "Your name",
                                Margin = new Thickness(0, 0, 6, 0)
                            },
                            new TextBox
                            {
                                [Grid.ColumnProperty] = 1,
                                [!TextBox.TextProperty] = new Binding("ContactPhone"),
                                Watermark = "Mobile",
                                Margin = new Thickness(3, 0, 3, 0)
                            },
                            new TextBox
                            {
                                [Grid.ColumnProperty] = 2,
                                [!TextBox.TextProperty] = new Binding("ContactEmail"),
                                Watermark = "Email (optional)",
                                Margin = new Thickness(6, 0, 0, 0)
                            }
                        }
                    },
                    new Border
                    {
                        Background = FindBrush("BrandBlueSoft"),
                        BorderBrush = FindBrush("BrandBlueLine"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(12),
                        [!Visual.IsVisibleProperty] = new Binding("OtpPending"),
                        Child = new StackPanel
                        {
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("OtpPrompt"),
                                    FontWeight = FontWeight.SemiBold,
                                    Foreground = FindBrush("BrandBlueDeep"),
                                    TextWrapping = TextWrapping.Wrap
                                },
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("160,Auto,Auto"),
                                    Children =
                                    {
                                        new TextBox
                                        {
                                            [!TextBox.TextProperty] = new Binding("OtpCode"),
                                            Watermark = "6-digit OTP",
                                            MaxLength = 6,
                                            FontFamily = new FontFamily("Consolas"),
                                            FontSize = 16
                                        },
                                        new Button
                                        {
                                            [Grid.ColumnProperty] = 1,
                                            Margin = new Thickness(8, 0, 0, 0),
                                            Classes = { "primary" },
                                            Content = "Verify OTP",
                                            [!Button.CommandProperty] = new Binding("VerifyOtpCommand"),
                                            [!InputElement.IsEnabledProperty] = new Binding("!IsBusy")
                                        },
                                        new Button
                                        {
                                            [Grid.ColumnProperty] = 2,
                                            Margin = new Thickness(8, 0, 0, 0),
                                            Classes = { "secondary" },
                                            Content = "Send a new OTP",
                                            [!Button.CommandProperty] = new Binding("ResendOtpCommand"),
                                            [!InputElement.IsEnabledProperty] = new Binding("!IsBusy")
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };
        }

        private Control BuildOffline()
        {
            return new Border
            {
                Background = FindBrush("SurfaceSoft"),
                BorderBrush = FindBrush("Line"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                [!Visual.IsVisibleProperty] = new Binding("ShowOffline"),
                Child = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Offline activation: send this machine code to ElraTro support, then load the license file they send back.",
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = FindBrush("InkSoft")
                        },
                        new TextBox
                        {
                            [!TextBox.TextProperty] = new Binding("MachineCode"),
                            IsReadOnly = true,
                            TextWrapping = TextWrapping.Wrap,
                            FontFamily = new FontFamily("Consolas"),
                            FontSize = 11,
                            Height = 64
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                new Button
                                {
                                    Classes = { "secondary" },
                                    Content = "Copy code",
                                    [!Button.CommandProperty] = new Binding("CopyMachineCodeCommand")
                                },
                                new Button
                                {
                                    Classes = { "secondary" },
                                    Content = "Load license file...",
                                    [!Button.CommandProperty] = new Binding("LoadLicenseFileCommand")
                                }
                            }
                        }
                    }
                }
            };
        }

        private Control BuildActions()
        {
            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new Button
                            {
                                Classes = { "secondary" },
                                Content = "No internet? Offline activation",
                                [!Button.CommandProperty] = new Binding("ShowMachineCodeCommand"),
                                [!Visual.IsVisibleProperty] = new Binding("!ShowOffline")
                            },
                            new Button
                            {
                                Classes = { "secondary" },
                                Content = "Start free trial",
                                [!Button.CommandProperty] = new Binding("StartTrialCommand"),
                                [!Visual.IsVisibleProperty] = new Binding("!HasLicense"),
                                [!InputElement.IsEnabledProperty] = new Binding("!IsBusy")
                            }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new Button
                            {
                                Classes = { "secondary" },
                                Content = "Release this PC",
                                [!Button.CommandProperty] = new Binding("ReleaseCommand"),
                                [!Visual.IsVisibleProperty] = new Binding("HasLicense"),
                                [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                                [ToolTip.TipProperty] = "Moving to a new computer? Release this one first so its seat is free."
                            },
                            new Button
                            {
                                Classes = { "primary" },
                                Content = "Check online now",
                                [!Button.CommandProperty] = new Binding("CheckOnlineCommand"),
                                [!Visual.IsVisibleProperty] = new Binding("HasLicense"),
                                [!InputElement.IsEnabledProperty] = new Binding("!IsBusy")
                            }
                        }
                    }
                }
            };
        }

        private IBrush? FindBrush(string key)
        {
            if (this.TryFindResource(key, out var value) || (Application.Current?.TryFindResource(key, out value) ?? false))
                return value as IBrush;
            return null;
        }
    }
}
