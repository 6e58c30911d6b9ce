using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ElraTro.Desktop.Core.Orders;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One line of the quick sales order. Keeps the editable text
/// separate from the parsed quantity so a half-typed entry (for example "2.")
/// never snaps back, and shows the amount as it would land on the invoice.
/// </summary>
public partial class QuickOrderLine : ObservableObject
{
    private readonly QuickSalesOrderViewModel _owner;
    private bool _syncing;

    public QuickOrderLine(QuickSalesOrderViewModel owner, QuickOrderRow row, QuickOrderItem item)
    {
        _owner = owner;
        Item = item;
        Apply(row);
    }

    public QuickOrderItem Item { get; }
    public string Name => Item.Name;
    public Guid ItemId => Item.Id;

    [ObservableProperty] private string _quantityText = string.Empty;
    [ObservableProperty] private string _rateText = string.Empty;
    [ObservableProperty] private string _amountText = string.Empty;
    [ObservableProperty] private string _sourceText = string.Empty;

    /// <summary>Push the service's parsed row back into the editable fields.</summary>
    internal void Apply(QuickOrderRow row)
    {
        // Setting the text properties raises change notifications, and any commit they trigger
        // must not send the refreshed values back to the order.
        _syncing = true;
        QuantityText = row.Quantity.ToString("0.###", CultureInfo.InvariantCulture);
        // A zero or negative rate leaves the box empty, so the source text prompts for a rate
        // instead.
        RateText = row.Rate > 0 ? row.Rate.ToString("0.00", CultureInfo.InvariantCulture) : string.Empty;
        // Amounts are grouped in the Indian style, so 1234567.5 shows as "12,34,567.50"; Parse
        // strips the commas if such text comes back.
        AmountText = QuickOrder.LineAmount(row).ToString("N2", CultureInfo.GetCultureInfo("en-IN"));
        SourceText = row.Source switch
        {
            QuickRateSource.PriceList => "price list",
            QuickRateSource.LastBilled => "last billed",
            QuickRateSource.ItemRate => row.Manual ? "typed" : "item rate",
            _ => "no rate - type one",
        };
        _syncing = false;
    }

    /// <summary>
    /// Only '.' is accepted as the decimal point; "1,250.5" parses as 1250.5.
    /// </summary>
    private static decimal? Parse(string? t)
        => decimal.TryParse((t ?? string.Empty).Replace(",", "").Trim(), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var v) ? v : null;

    public void CommitQuantity()
    {
        if (_syncing) return;
        // Text that does not parse, including an empty box, is sent as zero.
        _owner.SetQuantity(ItemId, Parse(QuantityText) ?? 0m);
    }

    public void CommitRate()
    {
        if (_syncing) return;
        _owner.SetRate(ItemId, Parse(RateText) ?? 0m);
    }
}
