/*
 * Holds one editable stock line of an inventory voucher and keeps its quantity, rate, discount,
 * GST-inclusive rate and amount consistent while any of them is edited. Choosing a stock item
 * copies its units, conversion factor and reference prices into the line. Edits arrive through the
 * generated partial On...Changed hooks, which all end in RecalculateAmount. The flags
 * _syncingDiscount, _syncingInclusive and _settingAltQty mark writes the class makes itself, so
 * the hooks neither loop nor change which field drives. Computed properties get no generated
 * notification, so the mutators raise them by hand.
 */
namespace ElraTro.Desktop.App.ViewModels;

using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using System.Collections.Generic;
using BranoRel.Application.Features.Inventory.Dtos;

public partial class VoucherItemLineModel : ObservableObject
{
    [ObservableProperty] private Guid _stockItemId;
    [ObservableProperty] private string _stockItemName = string.Empty;
    [ObservableProperty] private decimal _quantity;
    [ObservableProperty] private decimal _rate;
    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private bool _isInward = true;
    [ObservableProperty] private string? _narration;
    // Full stock item kept so the ComboBox can bind to it.
    private StockItemDto? _stockItem;
    public IEnumerable<StockItemDto>? StockItemChoices { get; set; }
    public StockItemDto? StockItem
    {
        get => _stockItem;
        set
        {
            if (value is null)
            {
                // A null-set never clears a bound line.
                if (_stockItem is not null)
                {
                    // Already bound: keep the bound state and only re-notify the selection.
                    Dispatcher.UIThread.Post(() =>
                    {
                        OnPropertyChanged(nameof(StockItem));
                    });
                }
                return;
            }
            // Re-selecting the same item changes nothing; a different item copies its unit data
            // and puts the line back in the main unit.
            if (SetProperty(ref _stockItem, value))
            {
                if (value.Id != StockItemId)
                {
                    StockItemId = value.Id;
                }
                StockItemName = value.Name;
                UnitSymbol = value.UnitSymbol;
                AlternateUnitSymbol = value.AlternateUnitSymbol;
                AlternateUnitConversionFactor = value.AlternateUnitConversionFactor;
                // A null or zero factor leaves the line without an alternate unit, which disables
                // ToggleUnit, AltQuantity and AltSplitText.
                HasAlternateUnit = value.AlternateUnitConversionFactor is > 0;
                UseAlternateUnit = false;
                // D.P.: valuation rate, else purchase rate, else opening rate. LPP = purchase rate.
                decimal dp = value.ValuationRate ?? 0m;
                // Each rate is used only when positive: ValuationRate null, PurchaseRate 0 and
                // OpeningStockRate 35 give 35, and all zero gives 0.
                DpPrice = dp > 0 ? dp : (value.PurchaseRate > 0 ? value.PurchaseRate : (value.OpeningStockRate > 0 ? value.OpeningStockRate : 0m));
                LppPrice = value.PurchaseRate;
                // These computed values read _stockItem or the unit fields just set, so they are
                // raised here explicitly.
                OnPropertyChanged(nameof(ActiveUnitSymbol));
                OnPropertyChanged(nameof(AltUnitLabel));
                OnPropertyChanged(nameof(HsnCode));
                OnPropertyChanged(nameof(StockQtyText));
                OnPropertyChanged(nameof(BaseUnitQuantity));
                OnPropertyChanged(nameof(BaseRate));
                OnPropertyChanged(nameof(AltQuantity));
                OnPropertyChanged(nameof(AltSplitText));
            }
        }
    }
    /// <summary>
    /// Falls back to "Alt" in the alternate unit and to "Unit" in the main unit when no symbol is
    /// set.
    /// </summary>
    public string ActiveUnitSymbol => UseAlternateUnit ? AltUnitLabel : string.IsNullOrWhiteSpace(UnitSymbol) ? "Unit" : UnitSymbol;
    public string? HsnCode => _stockItem?.HsnCode;
    /// <summary>
    /// Empty while no item is bound; otherwise the current stock with up to two decimals.
    /// </summary>
    public string StockQtyText => _stockItem is null ? string.Empty : $"{_stockItem.CurrentStockQty:0.##}";
    [ObservableProperty] private string? _unitSymbol;
    [ObservableProperty] private string? _alternateUnitSymbol;
    [ObservableProperty] private decimal? _alternateUnitConversionFactor;
    [ObservableProperty] private bool _hasAlternateUnit;
    [ObservableProperty] private bool _useAlternateUnit;
    [ObservableProperty] private decimal _dpPrice;
    [ObservableProperty] private decimal _lppPrice;
    public string AltUnitLabel => string.IsNullOrWhiteSpace(AlternateUnitSymbol) ? "Alt" : AlternateUnitSymbol!;
    // Main-unit figures. In the other unit the quantity is divided and the rate multiplied by the
    // factor: 18 Pcs at 50 with 12 Pcs a Box give 1.5 Box at 600.
    public decimal BaseUnitQuantity => UseAlternateUnit && AlternateUnitConversionFactor > 0
        ? Quantity / AlternateUnitConversionFactor.Value : Quantity;
    public decimal BaseRate => decimal.Round(UseAlternateUnit && AlternateUnitConversionFactor > 0
        ? Rate * AlternateUnitConversionFactor.Value : Rate, 4, MidpointRounding.AwayFromZero);

    public decimal AltQuantity
    {
        // In the alternate unit this equals Quantity; in the main unit it is Quantity times the
        // factor, and it is 0 without an alternate unit.
        get => HasAlternateUnit && AlternateUnitConversionFactor > 0
            ? decimal.Round(BaseUnitQuantity * AlternateUnitConversionFactor.Value, 3, MidpointRounding.AwayFromZero)
            : 0m;
        set
        {
            // _settingAltQty stops a write that re-enters while the assignment below is running.
            if (!HasAlternateUnit || AlternateUnitConversionFactor.GetValueOrDefault() <= 0 || _settingAltQty)
            {
                return;
            }
            _settingAltQty = true;
            try
            {
                var factor = AlternateUnitConversionFactor.Value;
                // With factor 12 in the main unit, entering 30 sets Quantity to 2.5; in the
                // alternate unit the value is taken as Quantity directly.
                Quantity = factor > 0 && !UseAlternateUnit
                    ? decimal.Round(value / factor, 3, MidpointRounding.AwayFromZero)
                    : value;
            }
            finally
            {
                _settingAltQty = false;
            }
            // OnQuantityChanged skipped the AltQuantity notification while the flag was set, so it
            // is raised here once Quantity is final.
            OnPropertyChanged(nameof(AltQuantity));
            OnPropertyChanged(nameof(BaseUnitQuantity));
            OnPropertyChanged(nameof(AltSplitText));
            RecalculateAmount();
        }
    }
    private bool _settingAltQty;
    public string AltSplitText
    {
        get
        {
            // With factor 12, main unit Box, alternate Pcs and Quantity 2.5 in the main unit, this
            // gives "1 Box = 12 Pcs (2.5 Box = 30 Pcs)".
            if (!HasAlternateUnit || AlternateUnitConversionFactor.GetValueOrDefault() <= 0) return string.Empty;
            var factor = AlternateUnitConversionFactor.Value;
            var baseQty = BaseUnitQuantity;
            var altQty = decimal.Round(baseQty * factor, 3, MidpointRounding.AwayFromZero);
            var altSym = !string.IsNullOrWhiteSpace(AlternateUnitSymbol) ? AlternateUnitSymbol : "Alt";
            var baseSym = !string.IsNullOrWhiteSpace(UnitSymbol) ? UnitSymbol : "Main";
            return $"1 {baseSym} = {factor} {altSym} ({baseQty:0.####} {baseSym} = {altQty:0.###} {altSym})";
        }
    }
    [RelayCommand]
    public void ToggleUnit()
    {
        if (!HasAlternateUnit || AlternateUnitConversionFactor is not > 0) return;
        var factor = AlternateUnitConversionFactor.Value;
        // The mode flips before the conversion, so the BaseRate and BaseUnitQuantity notifications
        // raised from the hooks already read the new mode.
        UseAlternateUnit = !UseAlternateUnit;
        if (UseAlternateUnit)
        {
            // Base -> alternate: quantity multiplies and rate divides.
            Rate = Rate / factor;
            Quantity = decimal.Round(Quantity * factor, 3, MidpointRounding.AwayFromZero);
        }
        else
        {
            Rate = decimal.Round(Rate * factor, 4, MidpointRounding.AwayFromZero);
            Quantity = factor > 0 ? decimal.Round(Quantity / factor, 3, MidpointRounding.AwayFromZero) : Quantity;
        }
        OnPropertyChanged(nameof(ActiveUnitSymbol));
        OnPropertyChanged(nameof(AltUnitLabel));
        OnPropertyChanged(nameof(BaseUnitQuantity));
        OnPropertyChanged(nameof(BaseRate));
        OnPropertyChanged(nameof(AltQuantity));
        OnPropertyChanged(nameof(AltSplitText));
        RecalculateAmount();
    }
    // Amount = taxable value (gross − discount); NetAmount adds GST for display.
    [ObservableProperty] private decimal _gstRatePercent;
    [ObservableProperty] private decimal _discountPercent;
    [ObservableProperty] private decimal _discountValue;
    private bool _discountTypedAsValue;  // true when DiscountValue is the driver
    private bool _syncingDiscount;
    public bool DiscountTypedAsValue => _discountTypedAsValue;
    /// <summary>
    /// A user edit makes the percent the driver and derives the value; a write from SyncDiscount
    /// only passes through RecalculateAmount, which returns at once while syncing.
    /// </summary>
    partial void OnDiscountPercentChanged(decimal value)
    {
        if (!_syncingDiscount)
        {
            _discountTypedAsValue = false;
            SyncDiscount();
        }
        RecalculateAmount();
    }
    partial void OnDiscountValueChanged(decimal value)
    {
        if (!_syncingDiscount)
        {
            _discountTypedAsValue = true;
            SyncDiscount();
        }
        RecalculateAmount();
    }
    /// <summary>
    /// When the inclusive rate was typed, gross is taken from it to avoid the 4-decimal rounding of
    /// Rate: 2 at 118 with 18% GST gives 200.
    /// </summary>
    private decimal GrossBeforeDiscount => _inclusiveDriven && InclusiveRate > 0
        ? Quantity * InclusiveRate / (1 + GstRatePercent / 100m)
        : Quantity * Rate;
    /// <summary>
    /// The driver field stays fixed and the other is derived at 2 decimals: on a gross of 900, 10%
    /// gives 90, and a typed value of 45 gives 5%. A zero gross gives 0.
    /// </summary>
    private void SyncDiscount()
    {
        if (_syncingDiscount) return;
        _syncingDiscount = true;
        try
        {
            var gross = GrossBeforeDiscount;
            if (_discountTypedAsValue)
                DiscountPercent = gross > 0 && DiscountValue > 0
                    ? decimal.Round(DiscountValue / gross * 100m, 2, MidpointRounding.AwayFromZero) : 0m;
            else
                DiscountValue = gross > 0 && DiscountPercent > 0
                    ? decimal.Round(gross * Math.Clamp(DiscountPercent, 0, 100) / 100m, 2, MidpointRounding.AwayFromZero) : 0m;
        }
        finally { _syncingDiscount = false; }
    }
    private void RecalculateAmount()
    {
        if (_syncingDiscount) return;
        // Resyncing first keeps the derived discount field current when quantity or rate has
        // changed the gross.
        SyncDiscount();
        var gross = GrossBeforeDiscount;
        var disc = DiscountValue > 0
            ? DiscountValue
            : gross * Math.Clamp(DiscountPercent, 0, 100) / 100m;
        // A discount of 90 on 900 gives 810; a discount above the gross gives 0, never a negative
        // amount.
        Amount = decimal.Round(Math.Max(0, gross - Math.Max(0, disc)), 2, MidpointRounding.AwayFromZero);
        // NetAmount is computed, so it is raised here: 810 at 18% shows 955.80.
        OnPropertyChanged(nameof(NetAmount));
    }
    // Display net = taxable + GST.
    public decimal NetAmount => decimal.Round(Amount * (1 + GstRatePercent / 100m), 2, MidpointRounding.AwayFromZero);
    // GST, stock info and warning merged into one summary cell.
    public string TaxAndStockSummary
    {
        get
        {
            var lines = new System.Collections.Generic.List<string>();
            lines.Add($"GST {GstRatePercent:0.##}%");
            if (!string.IsNullOrWhiteSpace(StockInfo)) lines.Add(StockInfo!);
            if (!string.IsNullOrWhiteSpace(Warning)) lines.Add("⚠ " + Warning);
            return string.Join("\n", lines);
        }
    }
    /// <summary>
    /// Nothing in this class raises TaxAndStockSummary itself, so callers use this after changing
    /// StockInfo, Warning or the GST rate.
    /// </summary>
    public void NotifySummaryChanged() => OnPropertyChanged(nameof(TaxAndStockSummary));
    // Project the exclusive Rate to the GST-inclusive figure.
    private bool _syncingInclusive;
    private void SyncInclusiveRate()
    {
        if (_syncingInclusive) return;
        _syncingInclusive = true;
        // Rate 100 at 18% gives 118.00; the flag keeps OnInclusiveRateChanged from writing Rate
        // back.
        try { InclusiveRate = decimal.Round(Rate * (1 + GstRatePercent / 100m), 2, MidpointRounding.AwayFromZero); }
        finally { _syncingInclusive = false; }
    }
    partial void OnQuantityChanged(decimal value)
    {
        RecalculateAmount();
        // During the AltQuantity setter that notification is left to the setter.
        if (!_settingAltQty) OnPropertyChanged(nameof(AltQuantity));
        OnPropertyChanged(nameof(BaseUnitQuantity));
        OnPropertyChanged(nameof(AltSplitText));
    }
    partial void OnRateChanged(decimal value)
    {
        // A Rate written from OnInclusiveRateChanged keeps the inclusive driver; any other write
        // hands it back to Rate.
        if (!_syncingInclusive) _inclusiveDriven = false;  // manual rate edit drives again
        RecalculateAmount();  // amount = rate x qty less discount
        // Inside OnInclusiveRateChanged this returns at once, so the typed inclusive figure is
        // kept.
        SyncInclusiveRate();
        OnPropertyChanged(nameof(BaseRate));
    }

    /// <summary>
    /// The inclusive rate is reprojected from the kept Rate; Amount changes only when gross is
    /// taken from the inclusive rate, and otherwise only NetAmount changes.
    /// </summary>
    partial void OnGstRatePercentChanged(decimal value) { SyncInclusiveRate(); if (_inclusiveDriven) RecalculateAmount(); OnPropertyChanged(nameof(NetAmount)); }
    [ObservableProperty] private string? _location;
    // Free quantity never moves the base quantity.
    [ObservableProperty] private decimal _freeQuantity;
    [ObservableProperty] private string? _stockInfo;
    [ObservableProperty] private string? _warning;
    // GST-inclusive rate = Rate × (1 + GstRatePercent/100), 2dp; editing it drives Rate back.
    [ObservableProperty] private decimal _inclusiveRate;
    private bool _inclusiveDriven;
    partial void OnInclusiveRateChanged(decimal value)
    {
        if (_syncingInclusive) return;
        _syncingInclusive = true;
        // Entering 0 clears the inclusive driver, so gross falls back to Quantity times Rate.
        _inclusiveDriven = value > 0;
        // 118 at 18% gives Rate 100.0000; OnRateChanged runs with the flag set, so it keeps the
        // inclusive driver.
        try { Rate = decimal.Round(value / (1 + GstRatePercent / 100m), 4, MidpointRounding.AwayFromZero); }
        finally { _syncingInclusive = false; }
        RecalculateAmount();
    }
}
