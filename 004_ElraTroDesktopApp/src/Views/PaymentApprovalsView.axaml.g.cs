using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views {
    
    
    public partial class PaymentApprovalsView : Avalonia.Controls.UserControl {
        private partial class CellTemplates {
            public static Avalonia.Controls.Control BuildFundNameCell(PaymentApprovalsView view) {
                Avalonia.Controls.StackPanel fundNamePanel = new Avalonia.Controls.StackPanel();
                fundNamePanel.Orientation = Avalonia.Layout.Orientation.Horizontal;
                fundNamePanel.Spacing = 6;
                fundNamePanel.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                fundNamePanel.Margin = new Avalonia.Thickness(6, 0, 6, 0);

                Avalonia.Controls.TextBlock nameText = new Avalonia.Controls.TextBlock();
                fundNamePanel.Children.Add(nameText);
                nameText.Bind(Avalonia.Controls.TextBlock.TextProperty, new Avalonia.Data.Binding("Fund.LedgerName"));
                nameText.FontWeight = Avalonia.Media.FontWeight.SemiBold;
                nameText.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

                Avalonia.Controls.Border overdraftBadge = new Avalonia.Controls.Border();
                fundNamePanel.Children.Add(overdraftBadge);
                overdraftBadge.Background = FindBrush(view, "WarningSoft");
                overdraftBadge.CornerRadius = new Avalonia.CornerRadius(8, 8, 8, 8);
                overdraftBadge.Padding = new Avalonia.Thickness(6, 0, 6, 0);
                overdraftBadge.Bind(Avalonia.Visual.IsVisibleProperty, new Avalonia.Data.Binding("IsOverdraft"));

                Avalonia.Controls.TextBlock odText = new Avalonia.Controls.TextBlock();
                overdraftBadge.Child = odText;
                odText.Text = "OD";
                odText.FontSize = 11;
                odText.FontWeight = Avalonia.Media.FontWeight.Bold;
                odText.Foreground = FindBrush(view, "WarningDeep");
                return fundNamePanel;
            }

            public static Avalonia.Controls.Control BuildBalanceCell() {
                Avalonia.Controls.TextBlock balanceText = new Avalonia.Controls.TextBlock();
                balanceText.Bind(Avalonia.Controls.TextBlock.TextProperty, new Avalonia.Data.Binding("Fund.Balance")
                {
                    StringFormat = "{0:N2}"
                });
                balanceText.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
                balanceText.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                balanceText.Margin = new Avalonia.Thickness(0, 0, 6, 0);
                balanceText.Bind(Avalonia.Controls.TextBlock.ForegroundProperty, new Avalonia.Data.Binding("BalanceColor")
                {
                    Converter = ElraTro.Desktop.App.ViewModels.UiConverters.StringToBrush
                });
                return balanceText;
            }

            public static Avalonia.Controls.Control BuildCreditorCell() {
                Avalonia.Controls.Button nameButton = new Avalonia.Controls.Button();
                nameButton.Classes.Add("ghost");
                nameButton.Bind(Avalonia.Controls.ContentControl.ContentProperty, new Avalonia.Data.Binding("Creditor.LedgerName"));
                nameButton.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
                nameButton.Padding = new Avalonia.Thickness(6, 0, 6, 0);
                Avalonia.Controls.ToolTip.SetTip(nameButton, "Show this creditor\'s outstanding bills");
                nameButton.Bind(Avalonia.Controls.Button.CommandProperty, ParentViewModelBinding("ShowCreditorBillsCommand"));
                nameButton.Bind(Avalonia.Controls.Button.CommandParameterProperty, new Avalonia.Data.Binding("."));
                return nameButton;
            }

            public static Avalonia.Controls.Control BuildAgeCell() {
                Avalonia.Controls.Border ageChip = new Avalonia.Controls.Border();
                ageChip.Bind(Avalonia.Controls.Border.BackgroundProperty, new Avalonia.Data.Binding("AgeBg")
                {
                    Converter = ElraTro.Desktop.App.ViewModels.UiConverters.StringToBrush
                });
                ageChip.CornerRadius = new Avalonia.CornerRadius(8, 8, 8, 8);
                ageChip.Padding = new Avalonia.Thickness(6, 1, 6, 1);
                ageChip.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;

                Avalonia.Controls.TextBlock ageText = new Avalonia.Controls.TextBlock();
                ageChip.Child = ageText;
                ageText.Bind(Avalonia.Controls.TextBlock.TextProperty, new Avalonia.Data.Binding("AgeText"));
                ageText.FontSize = 12;
                return ageChip;
            }

            public static Avalonia.Controls.Control BuildDueCell() {
                Avalonia.Controls.TextBlock dueText = new Avalonia.Controls.TextBlock();
                dueText.Bind(Avalonia.Controls.TextBlock.TextProperty, new Avalonia.Data.Binding("DueText"));
                dueText.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                dueText.Margin = new Avalonia.Thickness(6, 0, 6, 0);
                dueText.Bind(Avalonia.Controls.TextBlock.ForegroundProperty, new Avalonia.Data.Binding("DueColor")
                {
                    Converter = ElraTro.Desktop.App.ViewModels.UiConverters.StringToBrush
                });
                return dueText;
            }

            public static Avalonia.Controls.Control BuildFillCell() {
                Avalonia.Controls.Button button = new Avalonia.Controls.Button();
                button.Classes.Add("ghost");
                button.Content = "Fill";
                button.Padding = new Avalonia.Thickness(8, 0, 8, 0);
                Avalonia.Controls.ToolTip.SetTip(button, "Pay up to the balance, within the funds still free");
                button.Bind(Avalonia.Controls.Button.CommandProperty, ParentViewModelBinding("FillRowCommand"));
                button.Bind(Avalonia.Controls.Button.CommandParameterProperty, new Avalonia.Data.Binding("."));
                return button;
            }

            private static Avalonia.Data.Binding ParentViewModelBinding(string commandName) {
                return new Avalonia.Data.Binding("DataContext." + commandName)
                {
                    RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(Avalonia.Controls.UserControl)
                    }
                };
            }

            private static Avalonia.Media.IBrush FindBrush(PaymentApprovalsView view, string key) {
                return view?.FindResource(key) as Avalonia.Media.IBrush;
            }
        }
    }
}
