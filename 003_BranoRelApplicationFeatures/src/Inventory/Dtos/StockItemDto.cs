/*
 * Defines an immutable record that holds one stock item's data as a single positional value: its
 * unit, tax, rates, opening and current quantities, aliases, and optional catalog details.
 */
namespace BranoRel.Application.Features.Inventory.Dtos;

/// <summary>
/// Every parameter from ItemGroupId onward has a default, so callers may leave them out, but all
/// earlier ones must be given in order. Record equality compares Aliases by list reference, not by
/// the list's contents.
/// </summary>
public record StockItemDto(
    Guid Id,
    string Name,
    Guid UnitId,
    string UnitSymbol,
    string? HsnCode,
    decimal? GstRatePercent,
    decimal SalesRate,
    decimal PurchaseRate,
    decimal OpeningStockQty,
    decimal OpeningStockRate,
    decimal CurrentStockQty,
    bool IsActive,
    IReadOnlyList<string> Aliases,
    string? PartNumber,
    string? Barcode,
    Guid? AlternateUnitId,
    string? AlternateUnitSymbol,
    decimal? AlternateUnitConversionFactor,
    Guid? ItemGroupId = null,
    string? ItemGroupName = null,
    bool IsFavorite = false,
    string? Category = null,
    Guid? StockCategoryId = null,
    string? StockCategoryName = null,
    string? ProductType = null,
    string? UanCode = null,
    decimal? Moq = null,
    string? Material = null,
    decimal? NetWeight = null,
    decimal? GrossWeight = null,
    string? LeadTime = null,
    string? Description = null,
    decimal? ValuationRate = null,
    BranoRel.Domain.Enums.StockCostingMethod? CostingMethod = null,
    string? StandardCostsJson = null,
    decimal? Mrp = null,
    decimal ReorderLevel = 0m
);
