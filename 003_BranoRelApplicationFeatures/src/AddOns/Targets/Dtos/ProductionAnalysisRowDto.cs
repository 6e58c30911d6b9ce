/*
 * Immutable record for one row of a production analysis: a category name, an optional stock item
 * or group id, and decimal target, prior-period, production, stock and performance figures.
 */
using System;

namespace BranoRel.Application.Features.AddOns.Targets.Dtos;

public record ProductionAnalysisRowDto(
    string ItemCategoryName,
    Guid? StockItemId,
    Guid? StockItemGroupId,
    decimal MonthTargetQty,
    decimal LastYearQty,
    decimal LastMonthQty,
    decimal ReqPerDayProduction,
    decimal ProductionTillDate,
    decimal FinishedStockQty,
    decimal FinishedStockValue,
    decimal ExpectedProdForMonth,
    decimal PresentDailyAvg,
    decimal ReqAvgForTarget,
    decimal PerformancePercent
);
