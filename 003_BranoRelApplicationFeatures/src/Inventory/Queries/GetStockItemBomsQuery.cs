/*
 * Loads every bill of material of one stock item within one company, then maps each one, with its
 * components, into DTOs. The entities are fetched together with their item, unit and component
 * navigations first, and the mapping then runs in memory.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Queries;

/// <summary>Lists the bills of material (assembly recipes) defined on a stock item.</summary>
public record GetStockItemBomsQuery(Guid CompanyId, Guid StockItemId) : IRequest<List<BomDto>>, ICompanyScopedRequest;

public class GetStockItemBomsQueryHandler(IApplicationDbContext db) : IRequestHandler<GetStockItemBomsQuery, List<BomDto>>
{
    public async Task<List<BomDto>> Handle(GetStockItemBomsQuery request, CancellationToken cancellationToken)
    {
        // Both the company id and the item id must match, so an item id from another company gives
        // an empty list. Components is included twice so that each ThenInclude loads a different
        // navigation: the component item and its unit.
        var boms = await db.BillOfMaterials
            .Include(b => b.StockItem)
            .Include(b => b.Unit)
            .Include(b => b.Components).ThenInclude(c => c.ComponentStockItem)
            .Include(b => b.Components).ThenInclude(c => c.Unit)
            .Where(b => b.CompanyId == request.CompanyId && b.StockItemId == request.StockItemId)
            .ToListAsync(cancellationToken);

        // A missing item name becomes an empty string and a missing unit leaves the symbol null.
        // Boms keep the database's order, as no sort is applied.
        return boms.Select(b => new BomDto(
                b.Id,
                b.StockItemId,
                b.StockItem?.Name ?? "",
                b.Name,
                b.OutputQuantity,
                b.Unit?.Symbol,
                b.IsDefault,
                b.Components.Select(c => new BomComponentDto(
                        c.Id,
                        c.ComponentStockItemId,
                        c.ComponentStockItem?.Name ?? "",
                        c.Unit?.Symbol,
                        c.Quantity,
                        c.Notes))
                    .ToList()))
            .ToList();
    }
}
