using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Queries.GetMarketPriceLists;

/// <summary>
/// Handler that fetches all price list headers along with all quantity slabs and customer associations.
/// </summary>
public class GetMarketPriceListsQueryHandler : IRequestHandler<GetMarketPriceListsQuery, Result<List<MarketPriceListDto>>>
{
    private readonly IErpDbContext _dbContext;

    public GetMarketPriceListsQueryHandler(IErpDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Every price list is returned, active or not, with IsActive passed through so the client can
    /// decide which ones apply.
    /// </summary>
    public async Task<Result<List<MarketPriceListDto>>> Handle(GetMarketPriceListsQuery request, CancellationToken cancellationToken)
    {
        // 1. Fetch price lists
        var priceLists = await _dbContext.PriceLists
            .ToListAsync(cancellationToken);

        // With no price lists there is nothing to filter by, so the two follow-up queries are
        // skipped and an empty list is returned as success.
        if (priceLists.Count == 0)
        {
            return Result<List<MarketPriceListDto>>.Success(new List<MarketPriceListDto>());
        }

        // These ids bound both later queries, so only slabs and assignments of the fetched lists
        // are loaded, in three round trips in all.
        var listIds = priceLists.Select(x => x.Id).ToList();

        // 2. Fetch items slabs joined with stock item code/name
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

        // 3. Fetch customer assignments joined with customer name
        var assignments = await _dbContext.CustomerPriceListAssignments
            .Where(x => listIds.Contains(x.PriceListId ?? Guid.Empty))
            .Select(x => new
            {
                x.PriceListId,
                CustomerName = x.Ledger != null ? x.Ledger.Name : "Unknown"
            })
            .ToListAsync(cancellationToken);

        // 4. Map to DTOs
        var dtos = priceLists.Select(list =>
        {
            // Slabs are grouped in memory by scanning the whole slab list once per price list, so
            // the cost grows with lists times slabs. A list with no slabs gets an empty list, not
            // null.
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

            // A customer row with no linked customer still appears, named "Unknown", so the count
            // matches the assignment rows. The same name can repeat if a customer is assigned more
            // than once.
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
