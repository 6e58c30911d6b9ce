/*
 * Rolls gross profit up by item group for one company over a date range. Per-item costing results
 * are computed up to ToDate and then filtered to COGS events dated within the range. Each item's
 * quantity, sales and COGS are added into a bucket keyed by its group id, with Guid.Empty standing
 * for items that have no group or no matching stock item. Buckets become lines sorted by gross
 * profit, and the report totals are summed from those lines.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>Group gross-profit roll-up over a date range, built from the same per-item costing
/// results as the item profitability report. Items with no group map to the
/// sentinel "(Ungrouped)" row (id=null) so the totals tie back to the per-item report exactly.</summary>
public record GetItemGroupProfitabilityQuery(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate) : IRequest<ItemGroupProfitabilityDto>, ICompanyScopedRequest;

public class GetItemGroupProfitabilityQueryHandler : IRequestHandler<GetItemGroupProfitabilityQuery, ItemGroupProfitabilityDto>
{
    /// <summary>
    /// Display name for the Guid.Empty bucket, used both for items with no group and for ids
    /// missing from the stock item map.
    /// </summary>
    private const string UngroupedLabel = "(Ungrouped)";

    private readonly IApplicationDbContext _db;

    public GetItemGroupProfitabilityQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<ItemGroupProfitabilityDto> Handle(GetItemGroupProfitabilityQuery request, CancellationToken cancellationToken)
    {
        // Costing runs only up to ToDate; FromDate takes effect solely through the event filter in
        // the loop below.
        Dictionary<Guid, ItemFifoResult> fifoByItem = await StockCostingCalculator.ComputeAsync(
            _db, request.CompanyId, asOfDate: request.ToDate, cancellationToken);

        // Load item → group map once and join in memory.
        var stockItemsById = await _db.StockItems
            .AsNoTracking()
            .Include(s => s.ItemGroup)
            .Where(s => s.CompanyId == request.CompanyId)
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        // Keyed by group id, with Guid.Empty as the ungrouped key; it is turned back into a null
        // id when lines are built.
        var byGroup = new Dictionary<Guid, GroupTotals>();

        foreach (var (itemId, fifo) in fifoByItem)
        {
            var cogsEvents = fifo.CogsEvents
                .Where(e => e.VoucherDate >= request.FromDate && e.VoucherDate <= request.ToDate)
                .ToList();
            // Items with no COGS event in the window add nothing, so a group whose items all lack
            // such events gets no line.
            if (cogsEvents.Count == 0)
            {
                continue;
            }

            stockItemsById.TryGetValue(itemId, out var stockItem);
            // A costed item id absent from the company's stock items and an item with a null
            // ItemGroupId land in the same Guid.Empty bucket.
            Guid groupKey = stockItem?.ItemGroupId ?? Guid.Empty;
            string groupName = stockItem?.ItemGroup?.Name ?? UngroupedLabel;

            if (!byGroup.TryGetValue(groupKey, out var totals))
            {
                // The bucket's name is taken from the first item seen for that key.
                totals = new GroupTotals { Name = groupName };
            }

            // ItemCount therefore counts distinct items with at least one in-window event, not
            // every item in the group.
            totals.ItemIds.Add(itemId);
            totals.QuantitySold += cogsEvents.Sum(e => e.Quantity);
            totals.SalesValue += cogsEvents.Sum(e => e.SalesValue);
            totals.Cogs += cogsEvents.Sum(e => e.Cogs);
            // Needed to store newly created buckets; for existing ones it writes back the same
            // reference.
            byGroup[groupKey] = totals;
        }

        var lines = byGroup
            .Select(kv =>
            {
                // Example: sales 200 and COGS 150 give profit 50 and 25.00 percent; zero sales
                // yields 0 rather than dividing by zero.
                decimal grossProfit = kv.Value.SalesValue - kv.Value.Cogs;
                return new ItemGroupProfitabilityLineDto(
                    ItemGroupId: kv.Key == Guid.Empty ? null : kv.Key,
                    ItemGroupName: kv.Value.Name,
                    ItemCount: kv.Value.ItemIds.Count,
                    QuantitySold: kv.Value.QuantitySold,
                    SalesValue: kv.Value.SalesValue,
                    Cogs: kv.Value.Cogs,
                    GrossProfit: grossProfit,
                    GrossProfitPercent: kv.Value.SalesValue == 0
                        ? 0m
                        : Math.Round(grossProfit / kv.Value.SalesValue * 100m, 2, MidpointRounding.AwayFromZero));
            })
            .OrderByDescending(l => l.GrossProfit)
            .ToList();

        // Totals are summed from the lines, so the overall percent is weighted by sales rather
        // than averaged over line percents.
        decimal totalSales = lines.Sum(l => l.SalesValue);
        decimal totalCogs = lines.Sum(l => l.Cogs);
        decimal totalProfit = totalSales - totalCogs;
        decimal totalPct = totalSales == 0 ? 0m : Math.Round(totalProfit / totalSales * 100m, 2, MidpointRounding.AwayFromZero);

        return new ItemGroupProfitabilityDto(
            FromDate: request.FromDate,
            ToDate: request.ToDate,
            Lines: lines,
            TotalSalesValue: totalSales,
            TotalCogs: totalCogs,
            TotalGrossProfit: totalProfit,
            GrossProfitPercent: totalPct);
    }

    /// <summary>Mutable accumulator for a single group bucket — kept off the wire shape.</summary>
    private sealed class GroupTotals
    {
        public string Name = "";
        public HashSet<Guid> ItemIds = new();
        public decimal QuantitySold;
        public decimal SalesValue;
        public decimal Cogs;
    }
}
