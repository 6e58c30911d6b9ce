/*
 * Immutable stock turnover report records: one row per stock item, plus summaries by group and by
 * status, each carrying an item count and closing value.
 */
namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// DaysOfStock, LastSaleDate and DaysSinceLastSale are nullable, so consumers must handle rows
/// where they are absent.
/// </summary>
public sealed record StockTurnoverRowDto(
    Guid StockItemId,
    string Name,
    string Group,
    string Unit,
    decimal OpeningValue,
    decimal ClosingValue,
    decimal ClosingQuantity,
    decimal AverageValue,
    decimal SalesValue,
    decimal Cogs,
    decimal Turnover,
    decimal AnnualTurnover,
    decimal? DaysOfStock,
    DateOnly? LastSaleDate,
    int? DaysSinceLastSale,
    string Status);

public sealed record StockTurnoverGroupDto(
    string Group,
    int Items,
    decimal ClosingValue,
    decimal AverageValue,
    decimal Cogs,
    decimal Turnover,
    decimal? DaysOfStock,
    decimal NonMovingValue);

/// <summary>
/// Status is a plain string, so it groups only by exact text.
/// </summary>
public sealed record StockTurnoverStatusDto(string Status, int Items, decimal ClosingValue, decimal ValuePercent);
