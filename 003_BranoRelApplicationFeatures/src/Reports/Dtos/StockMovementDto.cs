/*
 * Holds stock movement lines for a date range with inward and outward quantity, rate and value
 * totals.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Cost and profit totals default to zero when omitted.
/// </summary>
public record StockMovementDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<StockMovementLineDto> Lines,
    decimal  TotalInwardQty,
    decimal  TotalInwardEffRate,
    decimal  TotalInwardValue,
    decimal  TotalOutwardQty,
    decimal  TotalOutwardEffRate,
    decimal  TotalOutwardValue,
    decimal  TotalCostValue    = 0m,
    decimal  TotalProfitValue  = 0m,
    decimal  OverallProfitPercent = 0m
);
