using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>A single stock movement event; the direction is given by <c>IsInward</c>.</summary>
public sealed record StockMovementEvent(
    DateOnly Date,
    VoucherCategory Category,
    bool IsInward,
    decimal Quantity,
    decimal Rate,
    decimal Amount,
    Guid VoucherId = default);

/// <summary>An administrator-defined standard rate, effective from a given date.</summary>
public sealed record StandardRate(DateOnly EffectiveFrom, decimal Rate);

/// <summary>Costing inputs for an item.</summary>
public sealed record StockCostInput(
    decimal OpeningQty,
    decimal OpeningRate,
    decimal PurchaseRate,
    IReadOnlyList<StandardRate>? StandardCosts = null)
{
    /// <summary>base = OpeningRate &gt; 0 ? OpeningRate : (PurchaseRate &gt; 0 ? PurchaseRate : 0)</summary>
    public decimal BaseRate => OpeningRate > 0 ? OpeningRate : PurchaseRate > 0 ? PurchaseRate : 0m;
}

/// <summary>Running value/quantity snapshot; <see cref="Rate"/> is the average rate.</summary>
public readonly record struct StockCostResult(decimal Quantity, decimal Value)
{
    /// <summary>
    /// Zero or negative quantity gives a rate of 0 instead of dividing, so an empty or oversold
    /// position never throws. Example: Quantity 4, Value 10 gives 2.5; Quantity 0 or -3 gives 0
    /// whatever the value.
    /// </summary>
    public decimal Rate => Quantity > 0 ? Value / Quantity : 0m;
}
