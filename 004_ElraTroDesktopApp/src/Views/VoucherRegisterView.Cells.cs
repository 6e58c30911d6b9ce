/*
 * Provides factory methods that build the TextBlock controls the register grid uses as cell
 * contents. Every method creates a new TextBlock per call, so no control is shared between cells.
 * None of the bindings set a Source, so they resolve against the DataContext the cell inherits
 * from its row, and the row object must expose each named property. Most cells also bind
 * FontWeight to the row's Weight, so one row value can change the weight of its whole line, while
 * the fixed SemiBold cells ignore it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Per-voucher register screen. This part holds the cell templates of the register grid.
/// </summary>
public partial class VoucherRegisterView : UserControl
{
    /// <summary>Kind cell — the row's enum value shown with spaced words.</summary>
    private static TextBlock BuildKindCell()
    {
        var tb = new TextBlock();
        // A Binding with no Path passes the whole DataContext, the row value itself, to the
        // converter instead of one of its properties.
        tb.Bind(TextBlock.TextProperty, new Binding { Converter = EnumDisplayConverters.Spaced });
        return tb;
    }

    /// <summary>Header counter — right-aligned, row-driven weight.</summary>
    private static TextBlock BuildCountText()
    {
        var tb = new TextBlock();
        // CountText is expected to arrive already formatted as a string, because no converter or
        // format is applied here.
        tb.Bind(TextBlock.TextProperty, new Binding("CountText"));
        // Weight must be a value that can be assigned to FontWeight, because it is bound straight
        // to FontWeightProperty with no converter.
        tb.Bind(TextBlock.FontWeightProperty, new Binding("Weight"));
        // Right alignment lines the counts up on their last character down the column.
        tb.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        tb.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        return tb;
    }

    /// <summary>Date cell — the period name, row-driven weight.</summary>
    private static TextBlock BuildDateCell()
    {
        var tb = new TextBlock();
        // The date column shows the row's Month property rather than a date value.
        tb.Bind(TextBlock.TextProperty, new Binding("Month"));
        tb.Bind(TextBlock.FontWeightProperty, new Binding("Weight"));
        tb.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        return tb;
    }

    /// <summary>Taxable cell — right-aligned, row-driven weight.</summary>
    private static TextBlock BuildTaxableCell()
    {
        var tb = new TextBlock();
        tb.Bind(TextBlock.TextProperty, new Binding("TaxableText"));
        tb.Bind(TextBlock.FontWeightProperty, new Binding("Weight"));
        tb.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        tb.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        return tb;
    }

    /// <summary>Gross cell — right-aligned, row-driven weight.</summary>
    private static TextBlock BuildGrossCell()
    {
        var tb = new TextBlock();
        // AmountText is also shown by BuildAmountCell and BuildRightAmountCell. The three differ
        // only in alignment and weight, so the choice between them is a matter of column layout.
        tb.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        tb.Bind(TextBlock.FontWeightProperty, new Binding("Weight"));
        tb.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        tb.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        return tb;
    }

    /// <summary>VAT total cell — right-aligned, row-driven weight.</summary>
    private static TextBlock BuildTaxCell()
    {
        var tb = new TextBlock();
        tb.Bind(TextBlock.TextProperty, new Binding("TaxText"));
        tb.Bind(TextBlock.FontWeightProperty, new Binding("Weight"));
        tb.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        tb.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        return tb;
    }

    /// <summary>Amount cell — semi-bold.</summary>
    private static TextBlock BuildAmountCell()
    {
        var tb = new TextBlock();
        tb.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        // Weight is fixed here instead of bound, so a row's Weight has no effect on this cell.
        tb.FontWeight = Avalonia.Media.FontWeight.SemiBold;
        tb.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        return tb;
    }

    /// <summary>Balance cell — right-aligned, row-driven weight.</summary>
    private static TextBlock BuildBalanceCell()
    {
        var tb = new TextBlock();
        tb.Bind(TextBlock.TextProperty, new Binding("BalanceText"));
        tb.Bind(TextBlock.FontWeightProperty, new Binding("Weight"));
        tb.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        tb.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        return tb;
    }

    /// <summary>Balance cell — semi-bold.</summary>
    private static TextBlock BuildBoldBalanceCell()
    {
        var tb = new TextBlock();
        // This shows the same BalanceText as BuildBalanceCell, but with a fixed weight and the
        // default horizontal alignment instead of right alignment.
        tb.Bind(TextBlock.TextProperty, new Binding("BalanceText"));
        tb.FontWeight = Avalonia.Media.FontWeight.SemiBold;
        tb.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        return tb;
    }

    /// <summary>Payment-status chip — status text coloured by the row's status brush.</summary>
    private static TextBlock BuildPaymentStatusCell()
    {
        var tb = new TextBlock();
        tb.Bind(TextBlock.TextProperty, new Binding("PaymentStatus"));
        // The colour comes from the row through StatusBrush, so the status text and its colour
        // both change with the row's data.
        tb.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
        tb.FontWeight = Avalonia.Media.FontWeight.SemiBold;
        tb.FontSize = 12;
        tb.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        return tb;
    }

    /// <summary>Amount cell — right-aligned, regular weight.</summary>
    private static TextBlock BuildRightAmountCell()
    {
        var tb = new TextBlock();
        // FontWeight is neither set nor bound here, so the cell uses whatever weight it inherits.
        tb.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        tb.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        tb.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        return tb;
    }
}
