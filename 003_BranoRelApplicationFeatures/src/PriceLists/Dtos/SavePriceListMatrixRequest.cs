/*
 * Records for saving a price list grid, with slab rates per stock item.
 */
using BranoRel.Domain.Entities;

namespace BranoRel.Application.Features.PriceLists.Dtos;


public record SavePriceListMatrixRequest(
    string Name,
    DateTime? StartDate,
    DateTime? EndDate,
    bool IsActive,
    List<string> Slabs,
    List<SavePriceListMatrixRowRequest> Rows,
    Dictionary<string, string> SlabRenames = null!
);

public record SavePriceListMatrixRowRequest(
    Guid StockItemId,
    Dictionary<string, decimal> SlabRates
);
