/*
 * Builds, in code, the row template for one cart line of the billing view: a grid whose star-sized
 * first column holds the item name and whose other columns hold fixed-width text cells.
 * BuildCartLineRow places each cell through CaptionCell or ValueCell, which both hand off to Cell
 * to set the column, width and bindings. Each cell's text binds to the row's own data context.
 * Each cell's visibility binds to a flag on the enclosing UserControl's view model through
 * ViewModelFlag, so one column toggle applies to every row at once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class PosBillingView : UserControl
{
    private static Grid BuildCartLineRow()
    {
        // Column 0 is star-sized so the name takes whatever width is left. The loop adds columns 1
        // to 11 as Auto, matching the column indexes passed below, so a hidden cell leaves its
        // Auto column at zero width.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        for (var i = 0; i < 11; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        }

        // No Grid.SetColumn call here, so the name stays in column 0 by default.
        grid.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ItemName"),
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });

        grid.Children.Add(CaptionCell(1, 100, new Binding("ItemCode"), ViewModelFlag("Columns.ShowItemCode")));
        grid.Children.Add(CaptionCell(2, 120, new Binding("Barcode"), ViewModelFlag("Columns.ShowBarcode")));

        var batch = CaptionCell(3, 110, new Binding("BatchNo"), ViewModelFlag("Columns.ShowBatch"));
        batch.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(batch);

        grid.Children.Add(CaptionCell(4, 70, new Binding("HsnCode"), ViewModelFlag("Columns.ShowHsn")));

        var taxRate = CaptionCell(5, 50, new Binding("TaxRate") { StringFormat = "{0:0.##}%" }, ViewModelFlag("Columns.ShowTax"));
        taxRate.TextAlignment = TextAlignment.Right;
        grid.Children.Add(taxRate);

        grid.Children.Add(CaptionCell(6, 60, new Binding("Unit"), ViewModelFlag("ShowUnit")));

        grid.Children.Add(ValueCell(7, 80, new Binding("Quantity") { StringFormat = "{0:#,##0.##}" }, ViewModelFlag("Columns.ShowQty")));
        grid.Children.Add(ValueCell(8, 80, new Binding("Rate") { StringFormat = "₹{0:N2}" }, ViewModelFlag("Columns.ShowRate")));
        // A binding with no path hands the whole row object to the converter, letting it build the
        // text from several properties.
        grid.Children.Add(ValueCell(9, 80, new Binding { Converter = PosBillingViewModel.DpText }, ViewModelFlag("Columns.ShowDiscount")));

        var amount = ValueCell(10, 90, new Binding("Amount") { StringFormat = "₹{0:N2}" }, ViewModelFlag("Columns.ShowAmount"));
        amount.FontWeight = FontWeight.SemiBold;
        grid.Children.Add(amount);

        var rateInclTax = ValueCell(11, 100, new Binding { Converter = PosBillingViewModel.RateInclTaxText }, ViewModelFlag("Columns.ShowRateInclTax"));
        rateInclTax.FontWeight = FontWeight.SemiBold;
        rateInclTax.Foreground = new ImmutableSolidColorBrush(0xFF15803D);
        grid.Children.Add(rateInclTax);

        return grid;
    }

    private static TextBlock CaptionCell(int column, double width, IBinding text, IBinding isVisible)
    {
        var cell = Cell(column, width, text, isVisible);
        cell.Classes.Add("caption");
        return cell;
    }

    private static TextBlock ValueCell(int column, double width, IBinding text, IBinding isVisible)
    {
        var cell = Cell(column, width, text, isVisible);
        cell.TextAlignment = TextAlignment.Right;
        return cell;
    }

    /// <summary>
    /// The fixed width sets the size of each Auto column, so separate row grids line up like one
    /// table.
    /// </summary>
    private static TextBlock Cell(int column, double width, IBinding text, IBinding isVisible)
    {
        var cell = new TextBlock
        {
            Width = width,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(cell, column);
        cell[!TextBlock.TextProperty] = text;
        cell[!Visual.IsVisibleProperty] = isVisible;
        return cell;
    }

    /// <summary>
    /// Rows take the line item as their DataContext, so the flag path starts at the nearest
    /// ancestor UserControl and goes through its DataContext; for "Columns.ShowBatch" the full path
    /// becomes "DataContext.Columns.ShowBatch".
    /// </summary>
    private static Binding ViewModelFlag(string path) => new Binding("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
    };
}
