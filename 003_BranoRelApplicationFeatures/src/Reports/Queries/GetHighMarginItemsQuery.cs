/*
 * Builds a per-item gross-profit report for one company over an inclusive date window. When a
 * stock group is given, that group and its descendants are resolved to a set of item ids, which is
 * passed to the FIFO costing calculator and also applied again to its results. Each item's COGS
 * events are filtered to the window, and items with none are dropped. The remaining items'
 * quantity, sales and cost are summed, then ranked by gross profit and totalled with an overall
 * margin.
 */
using System.Linq.Expressions;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Inventory;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Item profitability ranked by Gross profit descending, using the FIFO
/// cost of goods sold per item. Period defaults to the current
/// month; <c>StockGroupId</c> optionally scopes to an item-group subtree.
/// </summary>
public record GetHighMarginItemsQuery(
    Guid CompanyId,
    DateOnly?        FromDate = null,
    DateOnly?        ToDate   = null,
    Guid?            StockGroupId = null
) : IRequest<HighMarginItemsDto>, ICompanyScopedRequest;

public class GetHighMarginItemsQueryHandler : IRequestHandler<GetHighMarginItemsQuery, HighMarginItemsDto>
{
    private readonly IApplicationDbContext _db;
    public GetHighMarginItemsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<HighMarginItemsDto> Handle(GetHighMarginItemsQuery request, CancellationToken cancellationToken)
    {
        var today = BusinessClock.Today;
        // To defaults to today; From defaults to the first day of To's month, so it never
        // falls after an explicit ToDate in an earlier month.
        var to   = request.ToDate ?? today;
        var from = request.FromDate ?? new DateOnly(to.Year, to.Month, 1);

        // Optional item-group scope (subtree), resolved up front.
        HashSet<Guid>? targetItemIds = null;
        if (request.StockGroupId is { } groupId)
        {
            var groups = await _db.StockItemGroups.AsNoTracking()
                .Where(g => g.CompanyId == request.CompanyId)
                .ToListAsync(cancellationToken);
            // The group tree is walked in memory over every group loaded for the company.
            var targetGroupIds = GroupHierarchyHelper.StockGroupAndDescendants(groups, groupId);
            // Items with no group never match, so they fall outside any group scope.
            var ids = await _db.StockItems.AsNoTracking()
                .Where(s => s.CompanyId == request.CompanyId && s.ItemGroupId.HasValue && targetGroupIds.Contains(s.ItemGroupId.Value))
                .Select(s => s.Id)
                .ToListAsync(cancellationToken);
            targetItemIds = ids.ToHashSet();
        }

        // Only the end date is passed; the start of the period is applied afterwards by filtering
        // each item's COGS events.
        var fifoByItem = await StockCostingCalculator.ComputeAsync(
            _db, request.CompanyId, to, cancellationToken, targetItemIds);

        // Loads every company item with its unit and group, keyed by id, purely for display names.
        var stockItems = await _db.StockItems.AsNoTracking()
            .Include(s => s.Unit)
            .Include(s => s.ItemGroup)
            .Where(s => s.CompanyId == request.CompanyId)
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        var lines = new List<HighMarginItemLineDto>();
        foreach (var (itemId, fifo) in fifoByItem)
        {
            // Re-applies the scope, so any item outside the subtree is skipped even if the
            // calculator returns it.
            if (targetItemIds is not null && !targetItemIds.Contains(itemId)) continue;

            // Both bounds are inclusive, so events dated exactly on from or to are counted.
            var inPeriod = fifo.CogsEvents
                .Where(e => e.VoucherDate >= from && e.VoucherDate <= to)
                .ToList();
            if (inPeriod.Count == 0) continue;

            // A missing item leaves s null, giving "(unknown item)" with null unit and group.
            stockItems.TryGetValue(itemId, out var s);
            decimal qty   = inPeriod.Sum(e => e.Quantity);
            decimal sales = inPeriod.Sum(e => e.SalesValue);
            decimal cogs  = inPeriod.Sum(e => e.Cogs);
            decimal gp    = sales - cogs;

            // Margin is gp / sales × 100 rounded to two places, e.g. sales 250 and cogs 180 give
            // gp 70 and 28.00; zero sales yields 0. Rank 0 is replaced after sorting.
            lines.Add(new HighMarginItemLineDto(
                itemId,
                s?.Name ?? "(unknown item)",
                s?.Unit?.Symbol,
                s?.ItemGroup?.Name,
                qty, sales, cogs, gp,
                sales == 0 ? 0m : Math.Round(gp / sales * 100m, 2, MidpointRounding.AwayFromZero),
                0));
        }

        // Rank by Gross profit, highest first.
        lines = lines
            .OrderByDescending(l => l.GrossProfit)
            .Select((l, i) => l with { Rank = i + 1 })
            .ToList();

        // Totals come from the ranked lines, e.g. sales 100 and 300 with cogs 60 and 240 give
        // profit 100 and margin 25.00.
        decimal sv = lines.Sum(l => l.SalesValue);
        decimal cg = lines.Sum(l => l.Cogs);
        decimal total = sv - cg;
        return new HighMarginItemsDto(
            from, to, lines, sv, cg, total,
            sv == 0 ? 0m : Math.Round(total / sv * 100m, 2, MidpointRounding.AwayFromZero));
    }
}
