/*
 * Builds the Stock Levels rows for one company. It reuses the stock items query handler, calling
 * it directly on the same context, to get the item rows. It then reads each stock item's minimum
 * stock and reorder quantity, keyed by id, in one untracked query. Inactive items are dropped
 * unless the request includes them. Each row gets a status and suggested order from
 * StockLevelRules.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Queries;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory;

/// <summary>The item list combined with its level settings (Items → Stock Levels).</summary>
public class GetStockLevelsQueryHandler : IRequestHandler<GetStockLevelsQuery, IReadOnlyList<StockLevelDto>>
{
    private readonly IApplicationDbContext _db;
    public GetStockLevelsQueryHandler(IApplicationDbContext db) { _db = db; }

    public async Task<IReadOnlyList<StockLevelDto>> Handle(GetStockLevelsQuery request, CancellationToken ct)
    {
        var items = await new GetStockItemsQueryHandler(_db)
            .Handle(new GetStockItemsQuery(request.CompanyId, null), ct);

        // The dictionary holds every item of the company, including inactive ones, so each lookup
        // below costs one hash probe instead of a query per row.
        var levels = await _db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == request.CompanyId)
            .Select(s => new { s.Id, s.MinimumStock, s.ReorderQuantity })
            .ToDictionaryAsync(s => s.Id, ct);

        return items
            .Where(i => request.IncludeInactive || i.IsActive)
            .Select(i =>
            {
                // No stock record yet → minimum stock and reorder quantity default to 0.
                levels.TryGetValue(i.Id, out var l);
                // l is null when TryGetValue finds no record for the item id, so both values fall
                // back to 0 before they feed StockLevelRules.
                var min = l?.MinimumStock ?? 0;
                var qty = l?.ReorderQuantity ?? 0;
                return new StockLevelDto(
                    i.Id, i.Name, i.PartNumber, i.ItemGroupName, i.StockCategoryName, i.UnitSymbol,
                    i.CurrentStockQty, i.ReorderLevel, min, qty,
                    StockLevelRules.Status(i.CurrentStockQty, i.ReorderLevel, min),
                    StockLevelRules.SuggestedOrder(i.CurrentStockQty, i.ReorderLevel, min, qty),
                    i.IsActive);
            })
            .ToList();
    }
}
