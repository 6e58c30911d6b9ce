/*
 * Builds one row of the bill's line-item list in code: a Border with a bottom rule wraps a
 * six-column Grid of TextBlocks. Each TextBlock is bound by property name with no source set, so
 * the bindings resolve against the DataContext the returned control inherits where it is placed.
 * Brushes are looked up on this view when the row is built, and a missing or non-brush resource
 * leaves that brush null because of the as cast.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElraTro.Desktop.App.Views
{
    public partial class PosBillingView : global::Avalonia.Controls.UserControl
    {
        private Control BuildBillLineRow()
        {
            // A 1px bottom-only border draws one separator between stacked rows, and the 6px
            // padding spaces them vertically.
            var row = new Border
            {
                BorderBrush = this.FindResource("Line") as IBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 6, 0, 6)
            };

            // Only the star column stretches, taking whatever width the fixed columns leave. With
            // a 500px row that is 500 - (28+90+90+56+100) = 136px, so long product names wrap
            // there instead of pushing the numeric columns.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(28, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(90, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(90, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(56, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(100, GridUnitType.Pixel))
                }
            };
            row.Child = grid;

            // No column is set, so the serial number sits in column 0.
            var serialText = new TextBlock
            {
                Foreground = this.FindResource("InkMuted") as IBrush
            };
            serialText.Bind(TextBlock.TextProperty, new Binding("No"));
            grid.Children.Add(serialText);

            var productPanel = new StackPanel
            {
                Margin = new Thickness(0, 0, 8, 0)
            };
            // The 8px right margin keeps wrapped product text from touching the right-aligned rate
            // column.
            Grid.SetColumn(productPanel, 1);
            grid.Children.Add(productPanel);

            var productNameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                Foreground = this.FindResource("Ink") as IBrush,
                TextWrapping = TextWrapping.Wrap
            };
            productNameText.Bind(TextBlock.TextProperty, new Binding("Item"));
            productPanel.Children.Add(productNameText);

            var stockText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            stockText.Classes.Add("caption");
            stockText.Bind(TextBlock.TextProperty, new Binding("Note"));
            // When HasNote is false the caption is hidden and takes no height, so the row
            // stays one line tall.
            stockText.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
            productPanel.Children.Add(stockText);

            var unitPriceText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Foreground = this.FindResource("Ink") as IBrush
            };
            Grid.SetColumn(unitPriceText, 2);
            // Rate is shown in its default string form, while Quantity and Amount use N2. For
            // example, 1234.5 appears as "1,234.50" under an en-US culture.
            unitPriceText.Bind(TextBlock.TextProperty, new Binding("Rate"));
            grid.Children.Add(unitPriceText);

            var quantityText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Foreground = this.FindResource("Ink") as IBrush
            };
            Grid.SetColumn(quantityText, 3);
            quantityText.Bind(TextBlock.TextProperty, new Binding("Quantity") { StringFormat = "{0:N2}" });
            grid.Children.Add(quantityText);

            var discountText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Foreground = this.FindResource("InkSoft") as IBrush
            };
            // Gst goes in the narrow 56px column and is drawn in the softer ink.
            Grid.SetColumn(discountText, 4);
            discountText.Bind(TextBlock.TextProperty, new Binding("Gst"));
            grid.Children.Add(discountText);

            var amountText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                FontWeight = FontWeight.SemiBold,
                Foreground = this.FindResource("Ink") as IBrush
            };
            Grid.SetColumn(amountText, 5);
            amountText.Bind(TextBlock.TextProperty, new Binding("Amount") { StringFormat = "{0:N2}" });
            grid.Children.Add(amountText);

            // The Border is returned rather than the Grid, so the caller gets the separator and
            // padding along with the cells.
            return row;
        }
    }
}
