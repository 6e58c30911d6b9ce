/*
 * Shapes a top-moving stock items report over a date range; the group name and group totals are
 * optional and default to null and zero.
 */
using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Both occupancy percentages default to zero unless the caller sets them.
/// </summary>
public record TopMovingStockItemDto(
    Guid StockItemId,
    string ItemName,
    string UnitSymbol,
    decimal QuantitySold,
    decimal SalesValue,
    decimal QtyOccupancyPercent = 0,
    decimal ValueOccupancyPercent = 0);

public record TopMovingStockItemsDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<TopMovingStockItemDto> Items,
    string? ItemGroupName = null,
    decimal GroupTotalQuantity = 0,
    decimal GroupTotalSalesValue = 0);
