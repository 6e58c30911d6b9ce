using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Core.Pos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class PosCartLineItem : ObservableObject
{
    public Guid StockItemId { get; set; }
    [ObservableProperty]
    private string _description;
    public string ItemName { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public string? Hsn { get; set; }
    public decimal? Mrp { get; set; }
    public decimal? StockInHand { get; set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal))]
    [NotifyPropertyChangedFor(nameof(DiscountAmount))]
    [NotifyPropertyChangedFor(nameof(TaxableValue))]
    [NotifyPropertyChangedFor(nameof(TaxAmount))]
    [NotifyPropertyChangedFor(nameof(InclusiveRate))]
    private decimal _quantity = Decimal.One;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal))]
    [NotifyPropertyChangedFor(nameof(DiscountAmount))]
    [NotifyPropertyChangedFor(nameof(TaxableValue))]
    [NotifyPropertyChangedFor(nameof(TaxAmount))]
    [NotifyPropertyChangedFor(nameof(InclusiveRate))]
    private decimal _rate;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal))]
    [NotifyPropertyChangedFor(nameof(DiscountAmount))]
    [NotifyPropertyChangedFor(nameof(TaxableValue))]
    [NotifyPropertyChangedFor(nameof(TaxAmount))]
    [NotifyPropertyChangedFor(nameof(InclusiveRate))]
    private decimal _discountPercent;
    /// <summary>
    ///     The primary unit string of the line, used when no unit symbol is set.
    /// </summary>
    public string Unit { get; set; } = "Pcs";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal))]
    [NotifyPropertyChangedFor(nameof(DiscountAmount))]
    [NotifyPropertyChangedFor(nameof(TaxableValue))]
    [NotifyPropertyChangedFor(nameof(TaxAmount))]
    [NotifyPropertyChangedFor(nameof(InclusiveRate))]
    private decimal _taxPercent;
    /// <summary>
    ///     The discount box holds RUPEES. This value is the truth while it is set; setting the
    ///     percent directly clears it. Private field — DiscountAmount below is the bindable property.
    /// </summary>
    private decimal _discountValue;
    private bool _syncingDiscount;
    /// <summary>
    ///     The primary unit symbol of the stock item.
    /// </summary>
    [ObservableProperty]
    private string? _unitSymbol;
    /// <summary>
    ///     The secondary ("alternate"/derived) unit symbol — e.g. "Bag" for a stock item whose
    ///     base unit is kilogram.
    /// </summary>
    [ObservableProperty]
    private string? _alternateUnitSymbol;
    /// <summary>
    ///     The conversion factor between the primary and the alternate unit.
    /// </summary>
    [ObservableProperty]
    private decimal? _alternateUnitConversionFactor;
    /// <summary>
    ///     True when the stock item has an alternate unit to toggle to.
    /// </summary>
    [ObservableProperty]
    private bool _hasAlternateUnit;
    /// <summary>
    ///     True while the cashier elects to sell the line in the secondary unit instead
    ///     of the primary one; it switches ActiveUnit and BaseUnitQuantity.
    /// </summary>
    [ObservableProperty]
    private bool _useAlternateUnit;
    /// <summary>
    ///     The line's grand total as the bill calculator computes it.
    /// </summary>
    public decimal LineTotal => PosBillCalculator.Calculate(new[] { ToInput() }, Decimal.Zero).GrandTotal;
    /// <summary>
    /// Each read recalculates a one-line bill. Lines[0] is that single line.
    /// </summary>
    private PosLineResult Line => PosBillCalculator.Calculate(new[] { ToInput() }, Decimal.Zero).Lines[0];
    /// <summary>
    ///     RUPEES, Gross - Taxable of the calculated line. Writing it sets a money discount from
    ///     which the percent is re-derived.
    /// </summary>
    public decimal DiscountAmount
    {
        get
        {
            // This reads back from the calculated line, not from _discountValue, so it shows what
            // the calculator actually applied.
            return Line.Gross - Line.Taxable;
        }
        set
        {
            // Negative input clamps to zero, which clears the money discount and the percent.
            // Values round to paise, so 10.005 becomes 10.01.
            decimal number = Math.Max(Decimal.Zero, Math.Round(value, 2, MidpointRounding.AwayFromZero));
            _discountValue = number;
            if (number <= Decimal.Zero)
            {
                DiscountPercent = Decimal.Zero;
            }
            SyncPercentFromValue();
            NotifyLine();
        }
    }
    private void SyncPercentFromValue()
    {
        // With no money discount set, the percent is left alone. This keeps a typed percent from
        // being overwritten.
        if (!(_discountValue <= Decimal.Zero))
        {
            decimal num = Math.Round(Quantity * Rate, 2, MidpointRounding.AwayFromZero);
            // The flag tells OnDiscountPercentChanged that this write comes from the money
            // discount, so it must not clear _discountValue. Without it, each re-derived percent
            // would erase the rupee discount it came from.
            _syncingDiscount = true;
            try
            {
                // Gross is rounded to paise first. For example, 2 × 50.00 = 100.00 gross, and a
                // 15.00 discount gives 15.00%. A zero gross gives 0% instead of dividing by zero.
                DiscountPercent = ((num > Decimal.Zero) ? Math.Round(_discountValue / num * 100m, 2, MidpointRounding.AwayFromZero) : Decimal.Zero);
            }
            finally
            {
                _syncingDiscount = false;
            }
        }
    }
    private void NotifyLine()
    {
        // InclusiveRate is not raised here because it depends only on Rate and TaxPercent.
        OnPropertyChanged(nameof(LineTotal));
        OnPropertyChanged(nameof(DiscountAmount));
        OnPropertyChanged(nameof(TaxableValue));
        OnPropertyChanged(nameof(TaxAmount));
    }
    /// <summary>
    ///     Round-trip for held bills: a MONEY discount is kept as a percent to six places;
    ///     otherwise the DiscountPercent itself.
    /// </summary>
    public decimal HoldDiscountPercent
    {
        get
        {
            if (_discountValue > Decimal.Zero && Quantity * Rate > Decimal.Zero)
            {
                // Six places keep the money discount close on restore. For example, 10.00 off 3 ×
                // 33.33 = 99.99 is 10.001000%, which two places would cut to 10.00%.
                return Math.Round(_discountValue / (Quantity * Rate) * 100m, 6, MidpointRounding.AwayFromZero);
            }
            return DiscountPercent;
        }
    }
    public decimal TaxableValue => Line.Taxable;
    public decimal TaxAmount => Line.Tax;
    /// <summary>
    ///     Display only: the price a customer pays, tax included,
    ///     round(Rate × (1 + TaxPercent/100)). It is not the item's MRP and is never stored.
    /// </summary>
    public decimal InclusiveRate => Math.Round(Rate * (Decimal.One + Math.Max(Decimal.Zero, TaxPercent) / 100m), 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Both the percent and the rupee value are passed to the calculator. Which one applies is
    /// decided there.
    /// </summary>
    public PosLineInput ToInput() => new PosLineInput(Quantity, Rate, DiscountPercent, TaxPercent, _discountValue);
    /// <summary>
    ///     The Unit column shows the active unit — the alternate symbol when the line is
    ///     toggled to it, otherwise the unit symbol, then Unit, then "Pcs".
    /// </summary>
    public string ActiveUnit
    {
        get
        {
            // A blank or whitespace alternate symbol falls back to the primary unit even when the
            // line is toggled.
            if (UseAlternateUnit && !string.IsNullOrWhiteSpace(AlternateUnitSymbol))
            {
                return AlternateUnitSymbol;
            }
            return UnitSymbol ?? Unit ?? "Pcs";
        }
    }
    /// <summary>
    ///     Quantity expressed in the primary (stored) unit. When UseAlternateUnit is set, the
    ///     entered quantity is divided by AlternateUnitConversionFactor; when the factor is
    ///     unset, returns Quantity unchanged.
    /// </summary>
    public decimal BaseUnitQuantity
    {
        get
        {
            // A null or non-positive factor skips the division, so the quantity passes through
            // unchanged.
            if (UseAlternateUnit && AlternateUnitConversionFactor.GetValueOrDefault() > Decimal.Zero)
            {
                decimal? alternateUnitConversionFactor = AlternateUnitConversionFactor;
                // For example, 5 entered with a factor of 50 gives 0.1. The result is not rounded, so
                // that it times BaseRate gives back the amount (7 Pcs at 12 a Box is 7/12 Box).
                return Quantity / alternateUnitConversionFactor.Value;
            }
            return Quantity;
        }
    }
    /// <summary>
    ///     Rate per primary (stored) unit, to go with BaseUnitQuantity: when UseAlternateUnit is
    ///     set, the entered rate is multiplied by AlternateUnitConversionFactor.
    /// </summary>
    public decimal BaseRate => UseAlternateUnit && AlternateUnitConversionFactor.GetValueOrDefault() > Decimal.Zero
        ? Math.Round(Rate * AlternateUnitConversionFactor.Value, 4, MidpointRounding.AwayFromZero) : Rate;

    /// <summary>
    /// When quantity or rate changes, the percent is re-derived so the rupee discount stays fixed
    /// while the gross moves.
    /// </summary>
    partial void OnQuantityChanged(decimal value)
    {
        SyncPercentFromValue();
    }

    partial void OnRateChanged(decimal value)
    {
        SyncPercentFromValue();
    }

    partial void OnDiscountPercentChanged(decimal value)
    {
        // Only a direct write to DiscountPercent by the cashier switches the line back to a
        // percent discount. Writes made during a sync keep the rupee value.
        if (!_syncingDiscount)
        {
            _discountValue = Decimal.Zero;
        }
    }

    [RelayCommand]
    public void ToggleUnit()
    {
        // Lines without an alternate unit ignore the toggle.
        if (HasAlternateUnit)
        {
            UseAlternateUnit = !UseAlternateUnit;
            // Changes to UseAlternateUnit do not notify these two properties on their own. Setting
            // it anywhere other than this command leaves the UI showing stale values.
            OnPropertyChanged("ActiveUnit");
            OnPropertyChanged("BaseUnitQuantity");
        }
    }
}
/// <summary>
///     A column entry holding its header text.
/// </summary>
public sealed record PosColumnEntry(string Header);
public record LedgerChoice(Guid Id, string Name, string? Group)
{
    /// <summary>
    /// Guid.Empty marks the absence of a ledger.
    /// </summary>
    public static readonly LedgerChoice None = new LedgerChoice(Guid.Empty, "(None)", (string?)null);
    public static readonly LedgerChoice Auto = new LedgerChoice(new Guid("00000000-0000-0000-0000-00000000A070"), "Auto - CGST + SGST from the item GST rates", (string?)null);
    /// <summary>
    /// Lists that display the choice show its Name.
    /// </summary>
    public override string ToString() => Name;
}
