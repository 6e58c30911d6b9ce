/*
 * Exports a company's price lists, optionally only active ones, together with their items and the
 * names of customers assigned to each list. One query loads the price lists with their items and
 * stock items. A second query loads the customer assignments for exactly those lists and groups
 * the customer names by list. Each list is then mapped to a DTO with one slab per item and its
 * customer names.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;

namespace BranoRel.Application.Features.MarketSync.Queries;

public record ExportMarketPriceListsQuery(Guid CompanyId, bool OnlyActive = true) : IRequest<List<MarketPriceListDto>>, ICompanyScopedRequest;

public class ExportMarketPriceListsQueryHandler : IRequestHandler<ExportMarketPriceListsQuery, List<MarketPriceListDto>>
{
    private readonly IApplicationDbContext _db;

    public ExportMarketPriceListsQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<List<MarketPriceListDto>> Handle(ExportMarketPriceListsQuery request, CancellationToken cancellationToken)
    {
        var query = _db.PriceLists
            .AsNoTracking()
            .Include(p => p.Items)
                .ThenInclude(i => i.StockItem)
            .Where(p => p.CompanyId == request.CompanyId);

        // OnlyActive defaults to true, so inactive lists are left out unless the caller passes
        // false.
        if (request.OnlyActive)
        {
            query = query.Where(p => p.IsActive);
        }

        var priceLists = await query.ToListAsync(cancellationToken);

        // Returning early here skips the assignment query when nothing matched.
        if (priceLists.Count == 0)
        {
            return new List<MarketPriceListDto>();
        }

        // 1. Fetch links from CustomerPriceListAssignment
        var plIds = priceLists.Select(p => p.Id).ToList();
        // Assignments are matched only against ids of the lists just loaded, so they inherit the
        // company and active filters. Below, names are grouped per list, missing ledgers read
        // "Unknown Customer", and duplicates are removed.
        var assignments = await _db.CustomerPriceListAssignments
            .AsNoTracking()
            .Include(a => a.Ledger)
            .Where(a => plIds.Contains(a.PriceListId ?? Guid.Empty))
            .ToListAsync(cancellationToken);

        // 2. Map assignments to PriceListId -> list of CustomerNames
        var priceListMap = assignments
            .Where(a => a.PriceListId.HasValue)
            .GroupBy(a => a.PriceListId!.Value)
            .ToDictionary(
                g => g.Key,
                g => g.Select(x => x.Ledger?.Name ?? "Unknown Customer").Distinct().ToList()
            );

        var dtos = new List<MarketPriceListDto>();
        foreach (var pl in priceLists)
        {
            var slabs = new List<MarketPriceListItemSlabDto>();
            foreach (var i in pl.Items)
            {
                // Each item becomes one slab. Without a part number, the first 8 GUID characters
                // in upper case are used, e.g. 3f2a9c1e-… gives 3F2A9C1E.
                slabs.Add(new MarketPriceListItemSlabDto(
                    i.Id,
                    i.StockItemId,
                    i.StockItem?.Name ?? "Unknown Item",
                    i.StockItem?.PartNumber ?? i.StockItemId.ToString().Substring(0, 8).ToUpperInvariant(),
                    1,
                    null,
                    i.Rate,
                    null
                ));
            }

            // Lists with no assignments get an empty name list instead of a missing key.
            var customerNames = priceListMap.TryGetValue(pl.Id, out var custList) ? custList : new List<string>();

            // A missing start date becomes one year before today (UTC). A missing end date stays
            // null.
            dtos.Add(new MarketPriceListDto(
                pl.Id,
                pl.Name,
                pl.StartDate.HasValue ? DateOnly.FromDateTime(pl.StartDate.Value) : DateOnly.FromDateTime(DateTime.UtcNow.AddYears(-1)),
                pl.EndDate.HasValue ? DateOnly.FromDateTime(pl.EndDate.Value) : null,
                pl.IsActive,
                slabs,
                customerNames
            ));
        }

        return dtos;
    }
}
