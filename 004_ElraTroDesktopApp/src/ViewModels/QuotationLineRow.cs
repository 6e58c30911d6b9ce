using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BranoRel.Application.Features.Vouchers.Quotations;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One editable quotation line. Rate is computed, never typed; margin is whatever makes the
/// rate come out. All recalculation delegates to <see cref="QuotationMath"/>.
/// </summary>
public partial class QuotationLineRow : ObservableObject
{
    public QuotationLineRow(Guid stockItemId, string itemName, string unitSymbol,
        string? hsnCode, decimal? gstRatePercent, decimal originalDpPrice)
    {
        StockItemId = stockItemId;
        ItemName = itemName;
        UnitSymbol = unitSymbol;
        HsnCode = hsnCode;
        GstRatePercent = gstRatePercent;
        OriginalDpPrice = originalDpPrice;
    }

    public Guid StockItemId { get; }
    public string ItemName { get; }
    public string UnitSymbol { get; }
    public string? HsnCode { get; }
    public decimal? GstRatePercent { get; }
    /// <summary>The price as loaded.</summary>
    public decimal OriginalDpPrice { get; }

    /// <summary>
    /// A new line starts at a quantity of one.
    /// </summary>
    [ObservableProperty] private decimal _quantity = 1m;
    [ObservableProperty] private decimal _dpPrice;            // editable
    /// <summary>
    /// Null means the line follows the global margin; any value, zero included, overrides it.
    /// </summary>
    [ObservableProperty] private decimal? _marginPercent;     // empty ≡ global
    [ObservableProperty] private decimal _globalMargin;

    public decimal EffectiveMargin => QuotationMath.EffectiveMargin(MarginPercent, GlobalMargin);
    public decimal Rate => QuotationMath.QuoteRate(DpPrice, EffectiveMargin);       // read-only
    public decimal Amount => QuotationMath.LineAmount(Quantity, Rate);
    /// <summary>
    /// Cost is rounded to two places so LineMargin is a difference of two rounded amounts.
    /// </summary>
    public decimal Cost => QuotationMath.Round2(Quantity * DpPrice);
    public decimal LineMargin => Amount - Cost;

    /// <summary>Raised whenever a value affecting the line's totals changes.</summary>
    public event Action? Changed;

    /// <summary>LAST SALE: party-matched rate (same customer wins), else last rate at all.</summary>
    [ObservableProperty] private decimal? _lastSaleRate;
    [ObservableProperty] private string? _lastSaleCaption;

    /// <summary>(last sale rate ÷ price) − 1 as a margin % — what "Last Sale" writes back.</summary>
    public decimal? LastSaleMargin
    {
        get
        {
            // With no last sale, or a price of zero or less, there is no base to divide by, so no
            // margin is offered.
            if (LastSaleRate is not { } r || DpPrice <= 0) return null;
            // Example: a last sale at 118 against a price of 100 gives (1.18 − 1) × 100 =
            // 18.00000000%. Eight places keep the rate that comes back close to the sold rate.
            var m = Math.Round((r / DpPrice - 1) * 100m, 8, MidpointRounding.AwayFromZero);
            // A margin that fails the validity check is hidden rather than written back.
            return QuotationMath.IsValidMargin(m) ? m : null;
        }
    }

    public string LastSaleMarginText => LastSaleMargin is { } m ? $"{m:N2}%" : string.Empty;
    public bool HasLastSaleMargin => LastSaleMargin.HasValue;

    public void SetLastSale(LastSaleRateDto? sale)
    {
        // A customer rate counts only when it is above zero; otherwise the general last rate is
        // used, if it is above zero too.
        var party = sale?.PartyRate is > 0;
        LastSaleRate = party ? sale!.PartyRate : sale?.LastRate is > 0 ? sale.LastRate : null;
        // The date and name come from the same source as the chosen rate, so the caption never
        // mixes a party rate with another sale's date.
        var date = party ? sale?.PartyDate : sale?.LastDate;
        var cust = party ? "this customer" : sale?.LastPartyName;
        LastSaleCaption = LastSaleRate is null ? "Never sold"
            : string.Join(" · ", new[] { date?.ToString("dd-MM-yyyy"), cust }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
        // These derived values have no backing field of their own, so each change to their inputs
        // must raise them by hand.
        OnPropertyChanged(nameof(LastSaleMargin));
        OnPropertyChanged(nameof(LastSaleMarginText));
        OnPropertyChanged(nameof(HasLastSaleMargin));
    }

    /// <summary>
    /// "Use last sale rate": write the last-sale margin into the MARGIN field only. The
    /// computed Rate then updates itself — Rate is never touched directly.
    /// </summary>
    [RelayCommand]
    private void UseLastSale()
    {
        // Nothing changes when there is no usable last-sale margin.
        if (LastSaleMargin is { } m) MarginPercent = m;
    }

    private void Notify()
    {
        OnPropertyChanged(nameof(EffectiveMargin));
        OnPropertyChanged(nameof(Rate));
        OnPropertyChanged(nameof(Amount));
        OnPropertyChanged(nameof(Cost));
        OnPropertyChanged(nameof(LineMargin));
        Changed?.Invoke();
    }
    partial void OnQuantityChanged(decimal value) => Notify();
    partial void OnDpPriceChanged(decimal value)
    {
        // The last-sale margin divides by DpPrice, so a price edit must refresh it as well as the
        // line totals.
        OnPropertyChanged(nameof(LastSaleMargin));
        OnPropertyChanged(nameof(LastSaleMarginText));
        OnPropertyChanged(nameof(HasLastSaleMargin));
        Notify();
    }
    partial void OnMarginPercentChanged(decimal? value) => Notify();
    partial void OnGlobalMarginChanged(decimal value) => Notify();

    public QuotationLineSnapshot Snapshot() =>
        QuotationMath.PriceLine(StockItemId, Quantity, DpPrice, OriginalDpPrice,
            MarginPercent, GlobalMargin, ItemName, UnitSymbol, HsnCode, GstRatePercent);
}
