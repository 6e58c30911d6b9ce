/*
 * Two immutable records carry a stock statement grouped by item category: the outer one holds the
 * date range, one line per category and the report-wide totals, and each line carries its own
 * opening, inward, outward and closing figures, gross profit and the per-item movement lines
 * underneath it.
 */
using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>Result of the Item Category Wise Stock Statement.</summary>
public record ItemCategoryMovementDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<ItemCategoryMovementLineDto> Lines,
    decimal TotalOpeningValue,
    decimal TotalInwardValue,
    decimal TotalOutwardValue,
    decimal TotalClosingValue,
    decimal TotalGrossProfit,
    decimal TotalGrossProfitPercent);

/// <summary>
/// Each category's line keeps quantity, effective rate and value side by side for inward and
/// outward movement, and nests its items' StockMovementLineDto rows for drill-down.
/// </summary>
public record ItemCategoryMovementLineDto(
    Guid? StockCategoryId,        // null = uncategorised bucket
    string CategoryName,
    int ItemCount,
    string? UnitSymbol,           // null when SameUnit is false
    bool SameUnit,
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
    decimal GrossProfit,
    decimal GrossProfitPercent,
    IReadOnlyList<StockMovementLineDto> Items);
