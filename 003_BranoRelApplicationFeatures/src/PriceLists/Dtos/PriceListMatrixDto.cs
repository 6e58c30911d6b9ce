/*
 * Positional records describe a price list as a grid: the response carries header fields and slab
 * columns, and nests one row per stock item.
 */
using System.Collections.Generic;

namespace BranoRel.Application.Features.PriceLists.Dtos;

public record PriceListMatrixRowDto(
    Guid StockItemId,
    string Sku,
    string Name,
    string GroupName,
    string UnitSymbol,
    decimal BaseRate,
    decimal CurrentStockQty,
    Dictionary<string, decimal> SlabRates,
    Guid? ItemGroupId,
    bool IsFavorite,
    List<string> AutoCalculatedSlabs
);

public record PriceListMatrixResponse(
    Guid PriceListId,
    string Name,
    DateTime? StartDate,
    DateTime? EndDate,
    bool IsActive,
    List<string> Slabs,
    List<PriceListMatrixRowDto> Rows
);
