/*
 * Builds one row of a line-entry grid in code: a seven-column Grid with a co-product check box, a
 * searchable item picker, a unit combo box, quantity, rate and value text boxes, and a remove
 * button. Row-specific fields bind to the row's own DataContext. Shared lists, templates and
 * commands come from the DataContext of the nearest enclosing UserControl. The create and remove
 * commands receive the row object itself as their parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Styling;
using ElraTro.Desktop.App.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class VoucherEntryView : UserControl
{
    private partial class XamlClosure_71
    {
        public static object Build_13(IServiceProvider serviceProvider)
        {
            // Shared by several bindings. FindAncestor with AncestorType UserControl resolves
            // paths like DataContext.X against the nearest enclosing UserControl, not against the
            // row.
            var userControlAncestor = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            };

            // Columns 0 and 6 size to their content. The star columns split the remaining width
            // 3:2:1:1:1, so with 800 px left the item picker gets 300, the unit box 200, and each
            // numeric box 100.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(3.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(2.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                },
                Margin = new Thickness(0.0, 3.0, 0.0, 3.0)
            };

            // Matches any Control whose parent is a Grid within this grid's style scope, giving
            // each cell an 8 px right gap so the columns don't touch.
            var style = new Style(x => x.OfType<Grid>().Child().Is<Control>());
            style.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0.0, 0.0, 8.0, 0.0)));
            grid.Styles.Add(style);

            var coProductCheckBox = new CheckBox
            {
                Content = "Co-product",
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(coProductCheckBox, 0);
            coProductCheckBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsCoProduct"));
            ToolTip.SetTip(coProductCheckBox, "Tick for a co-product / by-product / scrap that is produced; leave unticked for a raw material consumed");
            grid.Children.Add(coProductCheckBox);

            var itemPicker = new SearchComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                CreateKind = "item"
            };
            Grid.SetColumn(itemPicker, 1);
            itemPicker.Bind(SearchComboBox.ItemsSourceProperty, new Binding("AllItems"));
            itemPicker.Bind(SearchComboBox.SelectedItemProperty, new Binding("SelectedItem"));
            // The create command lives on the view's DataContext.
            itemPicker.Bind(SearchComboBox.CreateCommandProperty, new Binding("DataContext.CreateItemCommand") { RelativeSource = userControlAncestor });
            // An empty Binding passes the row's own DataContext as the create parameter.
            itemPicker.Bind(SearchComboBox.CreateCommandParameterProperty, new Binding());
            itemPicker.Bind(SearchComboBox.ItemTemplateProperty, new Binding("DataContext.ItemTemplate") { RelativeSource = userControlAncestor });
            itemPicker.Bind(SearchComboBox.ListHeaderTemplateProperty, new Binding("DataContext.PickerHeaderTemplate") { RelativeSource = userControlAncestor });
            grid.Children.Add(itemPicker);

            var unitComboBox = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            Grid.SetColumn(unitComboBox, 2);
            // Every row draws its unit choices from the one ItemTradeUoms collection on the view.
            // The chosen unit is stored per row in UnitOfMeasure.
            unitComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext.ItemTradeUoms") { RelativeSource = userControlAncestor });
            unitComboBox.Bind(ComboBox.SelectedItemProperty, new Binding("UnitOfMeasure"));
            grid.Children.Add(unitComboBox);

            var quantityTextBox = new TextBox
            {
                Watermark = "Qty"
            };
            Grid.SetColumn(quantityTextBox, 3);
            quantityTextBox.Bind(TextBox.TextProperty, new Binding("Quantity"));
            grid.Children.Add(quantityTextBox);

            var rateTextBox = new TextBox
            {
                Watermark = "Rate"
            };
            Grid.SetColumn(rateTextBox, 4);
            rateTextBox.Bind(TextBox.TextProperty, new Binding("Rate"));
            grid.Children.Add(rateTextBox);

            var valueTextBox = new TextBox
            {
                IsReadOnly = true
            };
            Grid.SetColumn(valueTextBox, 5);
            // Value is display-only; IsReadOnly blocks typing, so this box never edits the row.
            valueTextBox.Bind(TextBox.TextProperty, new Binding("Value"));
            grid.Children.Add(valueTextBox);

            var removeButton = new Button
            {
                Content = "✕"
            };
            Grid.SetColumn(removeButton, 6);
            removeButton.Classes.Add("danger");
            // The command sits on the view, and the empty binding below passes this row as the
            // parameter, so the handler knows which line to remove.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveLineCommand") { RelativeSource = userControlAncestor });
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(removeButton);

            return grid;
        }
    }
}
