/*
 * Shapes an item-group profitability report over a date range: one line per group with sales, cost
 * and gross-profit figures, plus report-wide totals and percentage.
 */
using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// ItemGroupId is nullable, so a line may carry no group id.
/// </summary>
public record ItemGroupProfitabilityLineDto(
    Guid? ItemGroupId,
    string ItemGroupName,
    int ItemCount,
    decimal QuantitySold,
    decimal SalesValue,
    decimal Cogs,
    decimal GrossProfit,
    decimal GrossProfitPercent);

public record ItemGroupProfitabilityDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<ItemGroupProfitabilityLineDto> Lines,
    decimal TotalSalesValue,
    decimal TotalCogs,
    decimal TotalGrossProfit,
    decimal GrossProfitPercent);
