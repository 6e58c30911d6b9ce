/*
 * Immutable record for one sales quantity analysis row, comparing monthly targets and prior-period
 * quantities with sales to date and performance.
 */
using System;

namespace BranoRel.Application.Features.AddOns.Targets.Dtos;

/// <summary>
/// The trailing cost and margin parameters have defaults, so callers can build a row without them.
/// </summary>
public record SalesQuantityAnalysisRowDto(
    string ItemCategoryName,
    Guid? StockItemId,
    Guid? StockItemGroupId,
    decimal MonthTargetQty,
    decimal LastYearQty,
    decimal LastMonthQty,
    decimal ReqSaleAvgPerDay,
    decimal SaleQtyTillDate,
    decimal AvgRate,
    decimal SaleValueWithoutTax,
    decimal ExpectedQtyPerMonth,
    decimal PresentSaleQtyAvg,
    decimal ReqDailyQtySalePerDay,
    decimal PerformancePercent,
    decimal CostValue = 0,
    decimal GpValue = 0,
    decimal GpPercent = 0,
    decimal MaterialCostRate = 0,
    string CostBasis = ""
);
