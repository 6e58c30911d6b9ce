using System.Linq.Expressions;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Item movement ranked by net quantity sold, with the sales value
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
        var today = BusinessClock.Today;
        // Default period is month to date: 1st of the To month through today. A
        // FromDate later than ToDate matches no vouchers and returns an empty report.
        var toDate = request.ToDate ?? today;
        var fromDate = request.FromDate ?? new DateOnly(toDate.Year, toDate.Month, 1);

        // Optional stock-group filter (includes nested sub-groups).
        HashSet<Guid>? targetItemIds = null;
        // Groups are loaded per company so descendants can be resolved in memory. Items with no
        // group never match a group filter.
        if (request.StockGroupId.HasValue)
        {
            var groups = await _db.StockItemGroups.AsNoTracking()
                .Where(g => g.CompanyId == request.CompanyId)
                .ToListAsync(cancellationToken);
            var targetGroupIds = GroupHierarchyHelper.StockGroupAndDescendants(groups, request.StockGroupId.Value);

            targetItemIds = (await _db.StockItems.AsNoTracking()
                .Where(s => s.CompanyId == request.CompanyId
                         && s.ItemGroupId.HasValue
                         && targetGroupIds.Contains(s.ItemGroupId.Value))
                .Select(s => s.Id)
                .ToListAsync(cancellationToken)).ToHashSet();
        }

        // Signed quantity/value across every item line of every posted sale-category voucher in the
        // period (incl. Delivery Note and Credit Note). A negative signed qty is a credit
        // (sales-return) line and must net the item's sold quantity down.
        var movedItems = (await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId
                     && v.Status == VoucherStatus.Posted
                     && v.VoucherDate >= fromDate
                     && v.VoucherDate <= toDate
                     && v.VoucherType != null
                     && (v.VoucherType.Category == VoucherCategory.Sales
                      || v.VoucherType.Category == VoucherCategory.DeliveryNote
                      || v.VoucherType.Category == VoucherCategory.CreditNote))
            .SelectMany(v => v.ItemLines.Select(il => new
            {
                il.StockItemId,
                SignedQty = (v.VoucherType!.Category == VoucherCategory.CreditNote ? -il.Quantity : il.Quantity),
                SignedValue = (v.VoucherType!.Category == VoucherCategory.CreditNote
                    ? -(il.Amount > 0 ? il.Amount : il.Quantity * il.Rate)
                    :    (il.Amount > 0 ? il.Amount : il.Quantity * il.Rate))
            }))
            .ToListAsync(cancellationToken));

        // Group narrowing runs in memory after the voucher lines are loaded, so every
        // sale-category line in the period is fetched even when a group is chosen. An empty set
        // means no item qualified and yields an empty report.
        if (targetItemIds is not null)
            movedItems = movedItems.Where(m => targetItemIds.Contains(m.StockItemId)).ToList();

        // Net per item: credits cancel the sold position, so the ranking reflects the quantity actually sold.
        var ranked = movedItems
            .GroupBy(x => x.StockItemId)
            .Select(g => new { StockItemId = g.Key, QuantitySold = g.Sum(x => x.SignedQty), SalesValue = g.Sum(x => x.SignedValue) })
            .Where(x => x.QuantitySold > 0)
            .OrderByDescending(x => x.QuantitySold)
            .ToList();

        // Only ranked items are looked up, so the dictionary holds at most one entry per report
        // line.
        var itemIds = ranked.Select(r => r.StockItemId).ToList();

        var items = await _db.StockItems.AsNoTracking()
            .Include(s => s.Unit)
            .Include(s => s.ItemGroup)
            .Where(s => itemIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        var lines = new List<HighMovingItemLineDto>();
        var rank = 0;
        // Rank follows the descending quantity order. Ties get consecutive ranks in whatever order
        // the sort left them.
        foreach (var r in ranked)
        {
            rank++;
            // A missing item still gets a line, with placeholder name and null unit and group, so
            // rank and totals stay complete.
            items.TryGetValue(r.StockItemId, out var item);

            lines.Add(new HighMovingItemLineDto(
                r.StockItemId,
                item?.Name ?? "(unknown item)",
                item?.Unit?.Symbol,
                item?.ItemGroup?.Name,
                r.QuantitySold,
                decimal.Round(r.SalesValue, 2, MidpointRounding.AwayFromZero),
                rank));
        }

        // Totals are summed from the line DTOs, so the value total adds already-rounded line
        // values. For example, 1.005 and 1.005 round to 1.01 each and total 2.02.
        return new HighMovingItemsDto(fromDate, toDate, lines,
            TotalQuantitySold: lines.Sum(l => l.QuantitySold),
            TotalSalesValue:   lines.Sum(l => l.SalesValue));
    }
}
