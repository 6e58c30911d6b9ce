using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Inventory.Dtos;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// One popup's item-row presentation — which details (rate / MRP / stock / code …)
/// render, persisted per shop as <c>ItemSearch.*</c> (shared across every browser
/// popup). A machine that has never chosen falls back to the legacy
/// <c>Pos.Lookup.*</c> keys, so the POS popup keeps its old defaults until the user
/// acts on the shared preferences, after which both follow one set.
/// </summary>
public sealed partial class ItemSearchView : ObservableObject
{
    /// <summary>
    /// One view per settings store, held weakly, so every popup sharing a store sees the same
    /// toggles and the view is dropped with the store.
    /// </summary>
    private static readonly ConditionalWeakTable<ISettingsStore, ItemSearchView> Shared = [];
    private static readonly System.Globalization.CultureInfo India =
        System.Globalization.CultureInfo.GetCultureInfo("en-IN");
    private readonly ISettingsStore _settings;

    /// <summary>
    /// Repeated calls with the same store return the same instance; a toggle changed in one popup
    /// shows in all of them.
    /// </summary>
    public static ItemSearchView For(ISettingsStore settings) =>
        Shared.GetValue(settings, static s => new ItemSearchView(s));

    private ItemSearchView(ISettingsStore settings)
    {
        _settings = settings;
        // Only Rate, Mrp, Stock, Code, Barcode and Group have a Pos.Lookup key to fall back on;
        // the rest go straight to their fallback.
        _showRate = Read("Rate", posLookupName: "Rate", fallback: true);
        _showRateInclTax = Read("RateInclTax", null, fallback: false);
        _showMrp = Read("Mrp", posLookupName: "Mrp", fallback: true);
        _showDp = Read("Dp", null, fallback: true);
        _showStock = Read("Stock", posLookupName: "Stock", fallback: true);
        _showCode = Read("Code", posLookupName: "Code", fallback: true);
        _showBarcode = Read("Barcode", posLookupName: "Barcode", fallback: true);
        _showGroup = Read("Group", posLookupName: "Group", fallback: false);
        _showHsn = Read("Hsn", null, fallback: false);
        _showGst = Read("Gst", null, fallback: false);
    }

    /// <summary>
    /// Lookup order is ItemSearch key, then Pos.Lookup key, then the fallback. A stored false wins
    /// over a true fallback because only null falls through.
    /// </summary>
    private bool Read(string name, string? posLookupName, bool fallback) =>
        _settings.Get<bool?>("ItemSearch." + name)
        ?? (posLookupName is null ? null : _settings.Get<bool?>("Pos.Lookup." + posLookupName))
        ?? fallback;

    // ---- toggles (each persists on change) ------------------------------

    [ObservableProperty] private bool _showRate;
    [ObservableProperty] private bool _showRateInclTax;
    [ObservableProperty] private bool _showMrp;
    [ObservableProperty] private bool _showDp;
    [ObservableProperty] private bool _showStock;
    [ObservableProperty] private bool _showCode;
    [ObservableProperty] private bool _showBarcode;
    [ObservableProperty] private bool _showGroup;
    [ObservableProperty] private bool _showHsn;
    [ObservableProperty] private bool _showGst;

    /// <summary>
    /// Every change writes the ItemSearch key, so after the first toggle the Pos.Lookup key is
    /// never consulted again for that detail.
    /// </summary>
    partial void OnShowRateChanged(bool value) => _settings.Set("ItemSearch.Rate", value);
    partial void OnShowRateInclTaxChanged(bool value) => _settings.Set("ItemSearch.RateInclTax", value);
    partial void OnShowMrpChanged(bool value) => _settings.Set("ItemSearch.Mrp", value);
    partial void OnShowDpChanged(bool value) => _settings.Set("ItemSearch.Dp", value);
    partial void OnShowStockChanged(bool value) => _settings.Set("ItemSearch.Stock", value);
    partial void OnShowCodeChanged(bool value) => _settings.Set("ItemSearch.Code", value);
    partial void OnShowBarcodeChanged(bool value) => _settings.Set("ItemSearch.Barcode", value);
    partial void OnShowGroupChanged(bool value) => _settings.Set("ItemSearch.Group", value);
    partial void OnShowHsnChanged(bool value) => _settings.Set("ItemSearch.Hsn", value);
    partial void OnShowGstChanged(bool value) => _settings.Set("ItemSearch.Gst", value);

    /// <summary>Buying stocks are valued at the DP (<c>ValuationRate</c>); buy/sell stocks fall
    /// back to the plain purchase rate, then opening rate.</summary>
    public static decimal DpOf(StockItemDto item) =>
        item.ValuationRate is { } v && v > 0 ? v
        : item.PurchaseRate > 0 ? item.PurchaseRate
        : item.OpeningStockRate > 0 ? item.OpeningStockRate
        : 0;

    /// <summary>
    /// Indian grouping, e.g. 1234567.5 gives "₹12,34,567.50".
    /// </summary>
    private static string Money(decimal v) => "₹" + v.ToString("#,##0.00", India);
    /// <summary>
    /// Up to three decimals with trailing zeros dropped, e.g. 2.500 gives "2.5".
    /// </summary>
    private static string Qty(decimal v) => v.ToString("#,##0.###", India);

    /// <summary>The rate cell's text. <paramref name="purchaseSide"/> = the price
    /// matters to buying (Purchase/Receipt Items): the purchase rate is shown.
    /// Otherwise the sales rate.</summary>
    public string? RateText(StockItemDto item, bool purchaseSide) =>
        ShowRate
            ? Money(purchaseSide ? item.PurchaseRate : item.SalesRate)
            : null;

    /// <summary>Tax-inclusive price = rate + GST at the item's own rate (zero GST when
    /// none is set), so it shows even for an untaxed item.</summary>
    public static decimal RateWithTax(decimal rate, decimal? gstRatePercent) =>
        Math.Round(
            rate * (1m + (gstRatePercent is > 0 ? gstRatePercent.Value : 0) / 100m),
            2, MidpointRounding.AwayFromZero);

    /// <returns>
    ///   The item's enabled pieces, presentation-neutral: each row colours the
    ///   pieces its own way.
    /// </returns>
    public IReadOnlyList<ItemSearchDetail> DetailsFor(StockItemDto item, decimal? rate = null)
    {
        var details = new List<ItemSearchDetail>();

        // The tax-inclusive price needs a rate from the caller; with no rate or a zero rate it is
        // left out even when enabled.
        if (ShowRateInclTax && rate is > 0)
            details.Add(new("Incl. tax " + Money(RateWithTax(rate.Value, item.GstRatePercent)), ItemSearchDetailKind.Rate));

        if (ShowMrp && item.Mrp is > 0)
            details.Add(new("MRP " + Money(item.Mrp.Value), ItemSearchDetailKind.Plain));

        // A zero or negative DP, after every fallback, hides the DP detail.
        var dp = DpOf(item);
        if (ShowDp && dp > 0)
            details.Add(new("DP " + Money(dp), ItemSearchDetailKind.Plain));

        // Stock is shown even at zero. The TrimEnd drops the trailing space when the unit symbol
        // is empty, and zero or negative stock gets the Stock kind so the row can mark it.
        if (ShowStock)
            details.Add(new(("Stock " + Qty(item.CurrentStockQty) + " " + item.UnitSymbol).TrimEnd(),
                item.CurrentStockQty <= 0 ? ItemSearchDetailKind.Stock : ItemSearchDetailKind.Rate));

        if (ShowCode && !string.IsNullOrWhiteSpace(item.PartNumber))
            details.Add(new("Code " + item.PartNumber, ItemSearchDetailKind.Plain));

        if (ShowBarcode && !string.IsNullOrWhiteSpace(item.Barcode))
            details.Add(new("🏷 " + item.Barcode, ItemSearchDetailKind.Code));

        if (ShowGroup && !string.IsNullOrWhiteSpace(item.ItemGroupName))
            details.Add(new(item.ItemGroupName, ItemSearchDetailKind.Plain));

        if (ShowHsn && !string.IsNullOrWhiteSpace(item.HsnCode))
            details.Add(new("HSN " + item.HsnCode, ItemSearchDetailKind.Plain));

        // GST shows for any set rate, zero included, e.g. 18.00 gives "GST 18%".
        if (ShowGst && item.GstRatePercent is { } gst)
            details.Add(new($"GST {gst:0.##}%", ItemSearchDetailKind.Plain));

        return details;
    }

    /// <summary>Back to defaults (code / barcode / stock / …), persisted.</summary>
    public void Reset()
    {
        // Reset assigns through the properties, so each change handler persists the new value; the
        // values match the constructor fallbacks.
        ShowRate = ShowMrp = ShowDp = ShowStock = ShowCode = ShowBarcode = true;
        ShowRateInclTax = ShowGroup = ShowHsn = ShowGst = false;
    }
}

/// <summary>See <see cref="ItemSearchView.DetailsFor"/>.</summary>
public sealed record ItemSearchDetail(string Text, ItemSearchDetailKind Kind);
