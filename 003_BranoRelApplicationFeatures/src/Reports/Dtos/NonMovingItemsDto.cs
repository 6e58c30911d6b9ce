/*
 * Immutable records shaping a non-moving stock report: a dated header that wraps one line per
 * stock item.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Last sale date and day count are nullable, so a line can carry no recorded sale.
/// </summary>
public record NonMovingItemLineDto(
    Guid StockItemId,
    string ItemName,
    string UnitSymbol,
    string ItemGroupName,
    decimal CurrentStockQty,
    decimal CurrentStockValue,
    DateOnly? LastSaleDate,
    int? DaysSinceLastSale,
    bool NeverSold);

public record NonMovingItemsDto(
    DateOnly FromDate,
    DateOnly ToDate,
    DateOnly AsOfDate,
    IReadOnlyList<NonMovingItemLineDto> Lines);
