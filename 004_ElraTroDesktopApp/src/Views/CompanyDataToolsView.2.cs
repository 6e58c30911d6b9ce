using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
namespace ElraTro.Desktop.App.Views
{
    public partial class CompanyDataToolsView : UserControl
    {
        private partial class XamlClosure_12
        {
            public static object Build_4(IServiceProvider serviceProvider)
            {
                var topGrid = new Grid();
                topGrid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(165, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(175, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                };
                topGrid.RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                    new RowDefinition(new GridLength(0, GridUnitType.Auto))
                };
                topGrid.Margin = new Thickness(0, 3, 0, 3);

                var textBlock = new TextBlock();
                topGrid.Children.Add(textBlock);
                textBlock.Bind(TextBlock.TextProperty, new Binding("FileName"));
                textBlock.VerticalAlignment = VerticalAlignment.Center;
                SetForeground(textBlock, "Ink");
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;

                var textBlock1 = new TextBlock();
                topGrid.Children.Add(textBlock1);
                Grid.SetColumn(textBlock1, 1);
                textBlock1.Bind(TextBlock.TextProperty, new Binding("CreatedText"));
                textBlock1.VerticalAlignment = VerticalAlignment.Center;
                SetForeground(textBlock1, "InkSoft");

                var textBlock2 = new TextBlock();
                topGrid.Children.Add(textBlock2);
                Grid.SetColumn(textBlock2, 2);
                textBlock2.Bind(TextBlock.TextProperty, new Binding("SizeText"));
                textBlock2.VerticalAlignment = VerticalAlignment.Center;
                SetForeground(textBlock2, "InkSoft");

                var button = new Button();
                topGrid.Children.Add(button);
                Grid.SetColumn(button, 3);
                button.Classes.Add("ghost");
                button.Content = "Check";
                button.Margin = new Thickness(0, 0, 4, 0);
                ToolTip.SetTip(button, "Check it can be restored: the server opens it and reads it as a restore would (nothing is restored)");
                button.Bind(Button.CommandProperty, AncestorCommand("CheckCommand"));
                button.Bind(Button.CommandParameterProperty, new Binding());

                var button1 = new Button();
                topGrid.Children.Add(button1);
                Grid.SetColumn(button1, 4);
                button1.Classes.Add("ghost");
                button1.Content = "Save a copy...";
                button1.Bind(Button.CommandProperty, AncestorCommand("SaveCopyCommand"));
                button1.Bind(Button.CommandParameterProperty, new Binding());

                var textBlock3 = new TextBlock();
                topGrid.Children.Add(textBlock3);
                Grid.SetRow(textBlock3, 1);
                Grid.SetColumnSpan(textBlock3, 5);
                textBlock3.Bind(TextBlock.TextProperty, new Binding("Message"));
                textBlock3.TextWrapping = TextWrapping.Wrap;
                textBlock3.FontSize = 12;
                textBlock3.Margin = new Thickness(0, 2, 0, 2);
                textBlock3.Bind(Visual.IsVisibleProperty, new Binding("ShowOk"));
                SetForeground(textBlock3, "MoneyDeep");

                var textBlock4 = new TextBlock();
                topGrid.Children.Add(textBlock4);
                Grid.SetRow(textBlock4, 1);
                Grid.SetColumnSpan(textBlock4, 5);
                textBlock4.Bind(TextBlock.TextProperty, new Binding("Message"));
                textBlock4.TextWrapping = TextWrapping.Wrap;
                textBlock4.FontSize = 12;
                textBlock4.Margin = new Thickness(0, 2, 0, 2);
                textBlock4.Bind(Visual.IsVisibleProperty, new Binding("ShowError"));
                SetForeground(textBlock4, "Danger");

                return topGrid;
            }

            private static Binding AncestorCommand(string commandName)
            {
                return new Binding("DataContext." + commandName)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                };
            }

            private static void SetForeground(TextBlock textBlock, string resourceKey)
            {
                textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable(resourceKey));
            }
        }
    }
}
