/*
 * Positional records carrying two item sales reports over a FromDate–ToDate range, each pairing a
 * list of ranked per-item lines with report-level totals.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

public record HighMovingItemLineDto(
    Guid StockItemId,
    string ItemName,
    string UnitSymbol,
    string ItemGroupName,
    decimal QuantitySold,
    decimal SalesValue,
    int Rank);

public record HighMovingItemsDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<HighMovingItemLineDto> Lines,
    decimal TotalQuantitySold,
    decimal TotalSalesValue);

/// <summary>
/// Adds cost and profit figures to the same per-item fields as HighMovingItemLineDto; as a record
/// it compares by value across all of them.
/// </summary>
public record HighMarginItemLineDto(
    Guid StockItemId,
    string ItemName,
    string UnitSymbol,
    string ItemGroupName,
    decimal QuantitySold,
    decimal SalesValue,
    decimal Cogs,
    decimal GrossProfit,
    decimal GrossProfitPercent,
    int Rank);

public record HighMarginItemsDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<HighMarginItemLineDto> Lines,
    decimal TotalSalesValue,
    decimal TotalCogs,
    decimal TotalGrossProfit,
    decimal GrossProfitPercent);
