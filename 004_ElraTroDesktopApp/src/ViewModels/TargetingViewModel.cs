using CommunityToolkit.Mvvm.ComponentModel;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One row of the targeting sheet — an item + group with its targeted quantity, price,
/// and last-year / last-month / present-cost figures.
/// </summary>
public partial class TargetLine : ObservableObject
{
    public Guid? Id { get; init; }
    public Guid? StockItemId { get; init; }
    public Guid? StockItemGroupId { get; init; }
    public string Name { get; init; } = string.Empty;
    public decimal LastYearQty { get; init; }
    public decimal LastYearRate { get; init; }
    public decimal LastMonthQty { get; init; }
    public decimal LastMonthRate { get; init; }
    public decimal PresentCostRate { get; init; }

    [ObservableProperty] private decimal _targetQty;
    [ObservableProperty] private decimal _sellingPrice;
    [ObservableProperty] private decimal _costRate;
    [ObservableProperty] private decimal _gpPercent = 25m;
    [ObservableProperty] private decimal _productionQty;
    [ObservableProperty] private decimal _salesValue;
    [ObservableProperty] private decimal _gpAmount;

    /// <summary>
    /// A row with an Id counts as targeted even when both quantities are zero.
    /// </summary>
    public bool HasTarget => TargetQty > 0 || ProductionQty > 0 || Id is not null;

    partial void OnTargetQtyChanged(decimal oldValue, decimal newValue)
    {
        // Production tracks the target while it is zero or still equal to the previous target;
        // once edited to a different value it is left alone.
        if (ProductionQty == 0 || ProductionQty == oldValue) ProductionQty = newValue;
        Recalc(false);
    }

    partial void OnSellingPriceChanged(decimal value) => Recalc(false);
    partial void OnCostRateChanged(decimal value) => Recalc(false);
    partial void OnGpPercentChanged(decimal value)
    {
        // Recalc writes GpPercent itself, so this guard stops that write from re-entering as a
        // typed margin.
        if (!_recalculating)
        {
            _gpTyped = true;
            Recalc(true);
        }
    }

    bool _recalculating;
    bool _gpTyped;

    /// <summary>
    /// Keeps the three linked figures consistent:
    /// <list type="bullet">
    ///   <item>typing a margin % sets <c>GP Amount = Sales × GP%</c> (overrides cost),</item>
    ///   <item>otherwise with a known cost the margin % falls out of <c>Sales − Qty × cost</c>,</item>
    ///   <item>with neither, the default margin is 25% of sales.</item>
    /// </list>
    /// </summary>
    public void Recalc(bool fromGp)
    {
        // Property writes below raise change handlers; the flag keeps those from starting a nested
        // pass.
        if (_recalculating) return;
        _recalculating = true;
        try
        {
            SalesValue = Math.Round(TargetQty * SellingPrice, 2, MidpointRounding.AwayFromZero);

            if (!fromGp && CostRate > 0)
            {
                GpAmount = Math.Round(SalesValue - TargetQty * CostRate, 2, MidpointRounding.AwayFromZero);
                // With Qty 10, price 12 and cost 9, sales is 120, GP 30 and GP% 25.0. Zero sales
                // falls back to 25.
                GpPercent = SalesValue > 0
                    ? Math.Round(GpAmount / SalesValue * 100m, 1, MidpointRounding.AwayFromZero)
                    : 25m;
            }
            else
            {
                // A zero margin is replaced by 25 only when it was not typed; a typed 0 stays 0.
                var pct = GpPercent == 0m && !fromGp && !_gpTyped ? 25m : GpPercent;
                GpAmount = Math.Round(SalesValue * pct / 100m, 2, MidpointRounding.AwayFromZero);
            }
        }
        finally
        {
            // Reset in finally so an exception, such as a decimal overflow, cannot leave
            // recalculation blocked.
            _recalculating = false;
        }
    }
}

/// <summary>One overhead line.</summary>
public partial class OverheadLine : ObservableObject
{
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private decimal _amount;
}
