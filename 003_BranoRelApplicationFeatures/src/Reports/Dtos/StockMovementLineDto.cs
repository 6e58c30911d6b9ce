namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Stock Movement Analysis — per-item row.
///
/// Summary = ONE row per StockItem over the period:
///   Opening  = qty/value at the start of the period
///   In       = inward qty + value in the period
///   Out      = outward qty + value in the period
///   Closing  = qty/value at the end of the period
///   Profit   = OutwardValue − CostValue
///   ProfitPercent = profit as a percentage of OutwardValue
/// </summary>
public record StockMovementLineDto(
    Guid StockItemId,
    string ItemName,
    string UnitSymbol,
    string StockGroupName,
    decimal OpeningQty,
    decimal OpeningValue,
    decimal InwardQty,
    decimal InwardEffRate,
    decimal InwardValue,
    decimal OutwardQty,
    decimal OutwardEffRate,
    decimal OutwardValue,
    decimal ClosingQty,
    decimal ClosingValue,
    decimal CostRate = 0m,
    decimal CostValue = 0m,
    decimal ProfitValue = 0m,
    decimal ProfitPercent = 0m,
    Guid? StockGroupId = null,
    Guid? StockCategoryId = null,
    string? StockCategoryName = null,
    DateOnly? LastInwardDate = null,
    DateOnly? LastOutwardDate = null,
    int? DaysSinceLastOutward = null,
    decimal? TurnoverRatio = null,
    decimal? StockDays = null,
    string? MovementClass = null,
    decimal ClosingRate = 0m,
    decimal NegativeStockValue = 0m,
    string? CostingMethod = null);
