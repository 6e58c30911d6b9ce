using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Queries.GetMarketPriceListsDelta;

/// <summary>
/// Handler returning price list deltas modified since a specific timestamp, complete with quantity slabs.
/// </summary>
public class GetMarketPriceListsDeltaQueryHandler : IRequestHandler<GetMarketPriceListsDeltaQuery, Result<List<MarketPriceListDto>>>
{
    private readonly IErpDbContext _dbContext;

    public GetMarketPriceListsDeltaQueryHandler(IErpDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// The comparison is inclusive, so a list updated exactly at LastSync is sent again on the next
    /// sync. Resending is preferred to skipping a change made in the same instant.
    /// </summary>
    public async Task<Result<List<MarketPriceListDto>>> Handle(GetMarketPriceListsDeltaQuery request, CancellationToken cancellationToken)
    {
        // 1. Fetch delta lists
        // The last change, or the creation of a row never changed, is compared with LastSync read
        // as a UTC time.
        var lastSync = new DateTimeOffset(DateTime.SpecifyKind(request.LastSync, DateTimeKind.Utc));
        var deltaLists = await _dbContext.PriceLists
            .Where(x => (x.LastModifiedAtUtc ?? x.CreatedAtUtc) >= lastSync)
            .ToListAsync(cancellationToken);

        // When no list has changed, the slab and assignment queries are skipped and an empty
        // success is returned.
        if (deltaLists.Count == 0)
        {
            return Result<List<MarketPriceListDto>>.Success(new List<MarketPriceListDto>());
        }

        // A changed list is always sent whole, with every slab and assignment, not only the rows
        // that changed. Only the header's UpdatedAt is compared, so a slab or assignment edited
        // without touching its header is not picked up here.
        var listIds = deltaLists.Select(x => x.Id).ToList();

        // 2. Fetch items for these changed lists
        var slabs = await _dbContext.PriceListItems
            .Where(x => listIds.Contains(x.PriceListId))
            .Select(x => new
            {
                x.Id,
                x.PriceListId,
                x.StockItemId,
                ItemName = x.StockItem != null ? x.StockItem.Name : "Unknown",
                ItemCode = x.StockItem != null ? x.StockItem.PartNumber ?? x.StockItemId.ToString().Substring(0, 8).ToUpperInvariant() : "Unknown",
                // A rate applies from quantity 1 with no upper bound and no discount, as in the
                // price-list export.
                FromQuantity = 1m,
                ToQuantity = (decimal?)null,
                x.Rate,
                DiscountPercent = (decimal?)null
            })
            .ToListAsync(cancellationToken);

        // 3. Fetch customer assignments for changed lists
        var assignments = await _dbContext.CustomerPriceListAssignments
            .Where(x => listIds.Contains(x.PriceListId ?? Guid.Empty))
            .Select(x => new
            {
                x.PriceListId,
                CustomerName = x.Ledger != null ? x.Ledger.Name : "Unknown"
            })
            .ToListAsync(cancellationToken);

        // 4. Map to DTOs
        var dtos = deltaLists.Select(list =>
        {
            // Slabs are matched to their list in memory, one scan per changed list. A slab whose
            // stock item is gone keeps its row with "Unknown" as name and code.
            var itemsForList = slabs
                .Where(s => s.PriceListId == list.Id)
                .Select(s => new MarketPriceListItemSlabDto(
                    s.Id,
                    s.StockItemId,
                    s.ItemName,
                    s.ItemCode,
                    s.FromQuantity,
                    s.ToQuantity,
                    s.Rate,
                    s.DiscountPercent))
                .ToList();

            // Assignments without a linked customer are kept and named "Unknown". A list with no
            // assignments gets an empty name list.
            var assignedCusts = assignments
                .Where(a => a.PriceListId == list.Id)
                .Select(a => a.CustomerName)
                .ToList();

            return new MarketPriceListDto(
                list.Id,
                list.Name,
                // A missing start date is sent as one year before today (UTC), as in the
                // price-list export.
                list.StartDate.HasValue ? DateOnly.FromDateTime(list.StartDate.Value) : DateOnly.FromDateTime(DateTime.UtcNow.AddYears(-1)),
                list.EndDate.HasValue ? DateOnly.FromDateTime(list.EndDate.Value) : null,
                list.IsActive,
                itemsForList,
                assignedCusts);
        }).ToList();

        return Result<List<MarketPriceListDto>>.Success(dtos);
    }
}
