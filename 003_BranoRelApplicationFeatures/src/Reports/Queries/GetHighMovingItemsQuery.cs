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
/// Item movement ranked by quantity sold, using the FIFO cost of goods sold
/// per item. Period defaults to the current month; <c>StockGroupId</c> optionally
/// scopes to an item-group subtree.
/// </summary>
public record GetHighMovingItemsQuery(
    Guid CompanyId,
    DateOnly?        FromDate = null,
    DateOnly?        ToDate   = null,
    Guid?            StockGroupId = null
) : IRequest<HighMovingItemsDto>, ICompanyScopedRequest;

public class GetHighMovingItemsQueryHandler : IRequestHandler<GetHighMovingItemsQuery, HighMovingItemsDto>
{
    private readonly IApplicationDbContext _db;
    public GetHighMovingItemsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<HighMovingItemsDto> Handle(GetHighMovingItemsQuery request, CancellationToken cancellationToken)
    {
        // Unlike the margin report, From defaults to the first day of To's month, so ToDate 15
        // March alone gives 1 to 15 March.
        var to   = request.ToDate ?? BusinessClock.Today;
        var from = request.FromDate ?? new DateOnly(to.Year, to.Month, 1);

        // Optional item-group scope (subtree), resolved up front.
        HashSet<Guid>? targetItemIds = null;
        if (request.StockGroupId is { } groupId)
        {
            var groups = await _db.StockItemGroups.AsNoTracking()
                .Where(g => g.CompanyId == request.CompanyId)
                .ToListAsync(cancellationToken);
            var targetGroupIds = GroupHierarchyHelper.StockGroupAndDescendants(groups, groupId);
            var ids = await _db.StockItems.AsNoTracking()
                .Where(s => s.CompanyId == request.CompanyId && s.ItemGroupId.HasValue && targetGroupIds.Contains(s.ItemGroupId.Value))
                .Select(s => s.Id)
                .ToListAsync(cancellationToken);
            targetItemIds = ids.ToHashSet();
        }

        // FIFO needs all movements up to To; earlier receipts and sales set the cost layers used
        // by sales within the period.
        var fifoByItem = await StockCostingCalculator.ComputeAsync(
            _db, request.CompanyId, to, cancellationToken, targetItemIds);

        var stockItems = await _db.StockItems.AsNoTracking()
            .Include(s => s.Unit)
            .Include(s => s.ItemGroup)
            .Where(s => s.CompanyId == request.CompanyId)
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        var lines = new List<HighMovingItemLineDto>();
        foreach (var (itemId, fifo) in fifoByItem)
        {
            // Items the costing returns outside the group scope are dropped here as well.
            if (targetItemIds is not null && !targetItemIds.Contains(itemId)) continue;

            var inPeriod = fifo.CogsEvents
                .Where(e => e.VoucherDate >= from && e.VoucherDate <= to)
                .ToList();
            // Items with no sales in the period are left out entirely rather than listed with zero
            // quantity.
            if (inPeriod.Count == 0) continue;

            // When the item record is absent, the line keeps a placeholder name and null unit and
            // group.
            stockItems.TryGetValue(itemId, out var s);
            decimal qty   = inPeriod.Sum(e => e.Quantity);
            decimal sales = inPeriod.Sum(e => e.SalesValue);
            decimal cogs  = inPeriod.Sum(e => e.Cogs);

            lines.Add(new HighMovingItemLineDto(
                itemId,
                s?.Name ?? "(unknown item)",
                s?.Unit?.Symbol,
                s?.ItemGroup?.Name,
                qty, sales, cogs,
                sales - cogs,   // Gross Profit per item
                0));
        }

        // Rank by Qty sold, highest first.
        lines = lines
            .OrderByDescending(l => l.Qty)
            .Select((l, i) => l with { Rank = i + 1 })
            .ToList();

        // Totals are summed over ranked lines only, so they match exactly what the report lists.
        return new HighMovingItemsDto(
            from, to, lines,
            lines.Sum(l => l.Qty), lines.Sum(l => l.SalesValue),
            lines.Sum(l => l.Cogs), lines.Sum(l => l.GrossProfit));
    }
}
