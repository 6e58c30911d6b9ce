using System;

namespace BranoRel.Application.Features.MarketSync.Dtos;

/// <summary>
/// Lightweight data transfer object representing a stock item to send to Market Sales.
/// Strips out internal metadata, Tally connection configurations, and audit properties.
/// </summary>
public record MarketStockItemDto(
    Guid Id,
    string Code,
    string Name,
    Guid? GroupId,
    string? GroupName,
    Guid? UnitId,
    string? UnitName,
    string? HsnCode,
    decimal GstRate,
    decimal StandardCost,
    decimal StandardSellingPrice,
    decimal OpeningStockQuantity,
    decimal CurrentStockQuantity,
    decimal ReorderLevel,
    bool IsActive);
