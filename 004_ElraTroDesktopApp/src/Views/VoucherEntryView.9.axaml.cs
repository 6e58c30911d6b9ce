/*
 * Builds in code the controls for one additional-cost line of the voucher entry view, plus a few
 * small templates. Build_14 lays out a four-column grid. Its picker and text boxes bind to the
 * line's own data context (LedgerOptions, SelectedLedger, Percentage, Amount), while the create
 * and remove commands are taken from the enclosing UserControl's data context. The picker draws
 * each LedgerDto with Build_15. Build_16 and Build_18 return empty horizontal panels that differ
 * only in spacing, and Build_17 returns a small button that passes Kind to
 * OpenCreateLedgerCommand.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Styling;
using ElraTro.Desktop.App.Controls;
using BranoRel.Application.Features.Ledgers.Dtos;

namespace ElraTro.Desktop.App.Views;

public partial class VoucherEntryView : UserControl
{
    private partial class XamlClosure_71
    {
        public static object Build_14(IServiceProvider serviceProvider)
        {
            // The star columns share the width left after the Auto button column in a 3:1:2 ratio.
            // For example, 600 px left over gives 300, 100 and 200.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(3.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(2.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                },
                Margin = new Thickness(0.0, 3.0, 0.0, 3.0)
            };

            // Matches any Control that is a direct child of a Grid, so every cell, the remove
            // button included, gets an 8 px right gap; the style sits in this grid's Styles.
            var childStyle = new Style
            {
                Selector = Selectors.Is(Selectors.Child(Selectors.OfType(null, typeof(Grid))), typeof(Control))
            };
            childStyle.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0.0, 0.0, 8.0, 0.0)));
            grid.Styles.Add(childStyle);

            var ledgerPicker = new SearchComboBox();
            grid.Children.Add(ledgerPicker);
            Grid.SetColumn(ledgerPicker, 0);
            ledgerPicker.Bind(SearchComboBox.ItemsSourceProperty, new Binding("LedgerOptions"));
            ledgerPicker.Bind(SearchComboBox.SelectedItemProperty, new Binding("SelectedLedger"));
            ledgerPicker.HorizontalAlignment = HorizontalAlignment.Stretch;
            ledgerPicker.PlaceholderText = "Type of additional cost (expense ledger)";
            ledgerPicker.CreateKind = "ledger";
            // The binding walks up to the nearest UserControl, because the line's own data context
            // is the line item, not the object holding the commands.
            ledgerPicker.Bind(SearchComboBox.CreateCommandProperty, new Binding("DataContext.CreateLedgerCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // An empty Binding passes the current data context, the line item, as the create
            // command's parameter.
            ledgerPicker.Bind(SearchComboBox.CreateCommandParameterProperty, new Binding());
            // The lambda ignores its ledger argument. The TextBlock from Build_15 shows
            // DisplayName through the data context the template's item supplies.
            ledgerPicker.ItemTemplate = new FuncDataTemplate<LedgerDto>((ledger, _) => (Control)Build_15(serviceProvider));

            var percentageBox = new TextBox();
            grid.Children.Add(percentageBox);
            Grid.SetColumn(percentageBox, 1);
            percentageBox.Bind(TextBox.TextProperty, new Binding("Percentage"));
            percentageBox.Watermark = "% of net cost";

            var amountBox = new TextBox();
            grid.Children.Add(amountBox);
            Grid.SetColumn(amountBox, 2);
            amountBox.Bind(TextBox.TextProperty, new Binding("Amount"));
            amountBox.Watermark = "Amount";

            var removeButton = new Button();
            grid.Children.Add(removeButton);
            Grid.SetColumn(removeButton, 3);
            removeButton.Classes.Add("danger");
            removeButton.Content = "✕";
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveLineCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // As with the picker, the button passes the line it sits in, so RemoveLineCommand
            // receives the line to remove.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());

            return grid;
        }

        public static object Build_15(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            return textBlock;
        }

        public static object Build_16(IServiceProvider serviceProvider)
        {
            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4.0
            };
            return stackPanel;
        }

        public static object Build_17(IServiceProvider serviceProvider)
        {
            var button = new Button();
            // Both Content and the command parameter come from this button's own data context,
            // whose LedgerName and Kind are read here.
            button.Bind(ContentControl.ContentProperty, new Binding("LedgerName"));
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenCreateLedgerCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            button.Bind(Button.CommandParameterProperty, new Binding("Kind"));
            button.Classes.Add("secondary");
            button.Padding = new Thickness(8.0, 3.0, 8.0, 3.0);
            button.FontSize = 11.0;
            return button;
        }

        public static object Build_18(IServiceProvider serviceProvider)
        {
            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8.0
            };
            return stackPanel;
        }
    }
}
