using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Top Moving Stock Items report: aggregates stock movement per stock item over a date range from the in-scope sales and
/// POS vouchers, then picks the top-<c>Take</c> items by quantity sold. The item group is a <b>configurable item group</b>
/// (resolved from the report's saved config, override-able via <c>ItemGroupId</c>); filtering by group includes that group's
/// <em>descendants</em> (by <see cref="StockItem.ItemGroupId"/>).
///
/// The line value is the line <c>Amount</c> when positive, otherwise <c>Quantity × Rate</c>. Lines of every source category count
/// with their quantity and value as stored; only items with a positive net quantity are kept.
///
/// The result is enriched via a batched dictionary lookup for unit symbol and item name (stock items that no longer exist are
/// shown as "(unknown item)").
///
/// The "group totals" carried on the DTO are summed across ALL items that matched the filter (not just the top N).
/// </summary>
public class GetTopMovingStockItemsQueryHandler
    : IRequestHandler<GetTopMovingStockItemsQuery, TopMovingStockItemsDto>
{
    private readonly IApplicationDbContext _db;

    public GetTopMovingStockItemsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<TopMovingStockItemsDto> Handle(GetTopMovingStockItemsQuery request, CancellationToken cancellationToken)
    {
        // --- 1. Resolve date range -----------------------------------------------------------------------------------
        // Explicit range wins. FY scope: from the start of the company's current financial year up to today.
        // Otherwise: from the first day of the current month up to today.
        var today = BusinessClock.Today;
        DateOnly fromDate, toDate;
        // The explicit range applies only when both ends are given. With only one end, the scope
        // branches below decide: the FY branch ignores FromDate but still honours ToDate.
        if (request.FromDate is { } f && request.ToDate is { } t)
        {
            fromDate = f; toDate = t;
        }
        else if (request.Scope == TopCustomersScope.FinancialYear)
        {
            // A missing company, or one without a current financial-year start, falls back to 1
            // April of today's year before the month rule below.
            var company = await _db.Companies.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);
            var fyStart = company?.CurrentFinancialYearFrom
                          ?? new DateOnly(today.Year, 4, 1); // April 1 default
            // Only the month of the stored financial-year start is used, and only when that start
            // falls on the 1st; a start on any other day falls back to April. The year always
            // comes from today, e.g. a start of 1 July with today 10 March 2025 gives 1 July 2024.
            var m = (fyStart.Month is not 4) && fyStart.Day is 1 ? fyStart.Month : 4;
            var year = today.Month >= m ? today.Year : today.Year - 1;
            fromDate = new DateOnly(year, m, 1);
            toDate = request.ToDate ?? today;
        }
        else
        {
            toDate = request.ToDate ?? today;
            fromDate = request.FromDate ?? new DateOnly(toDate.Year, toDate.Month, 1);
        }

        // --- 2. Resolve item group (the report's configured item group, overridden by request.ItemGroupId) ----------
        // null means no item-group filter.
        var effectiveItemGroupId = await ReportConfigurationResolver.ResolveItemGroupIdAsync(
            _db, request.CompanyId, "TopMovingItems", request.ItemGroupId, cancellationToken);

        // --- 3. Aggregation in SQL (source vouchers + filter) --------------------------------------------------------
        string? itemGroupName = null;
        // Null means no item filter at all. An empty list means the group exists but holds no
        // items, so no voucher lines match and the report comes back empty.
        List<Guid>? groupItemIds = null;
        if (effectiveItemGroupId is { } groupId)
        {
            // Descendants-inclusive set of item groups (the resolved one plus everything beneath it).
            var itemGroups = await _db.StockItemGroups.AsNoTracking()
                .Where(g => g.CompanyId == request.CompanyId)
                .ToListAsync(cancellationToken);
            var itemGroupIds = GroupHierarchyHelper.StockGroupAndDescendants(itemGroups, groupId);

            // The name is looked up among this company's groups only; an id not found there is
            // labelled "(unknown group)" instead of failing.
            itemGroupName = itemGroups.FirstOrDefault(g => g.Id == effectiveItemGroupId)?.Name ?? "(unknown group)";

            // StockItems whose resolved group is in scope (the resolved group itself or any descendant group).
            groupItemIds = await _db.StockItems.AsNoTracking()
                .Where(s => s.CompanyId == request.CompanyId
                            && s.ItemGroupId.HasValue
                            && itemGroupIds.Contains(s.ItemGroupId.Value))
                .Select(s => s.Id)
                .ToListAsync(cancellationToken);
        }

        // The sale sources: Sales, Retailing and Billing vouchers with the posted status, within the date range.
        var sourceVouchers = _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId
                        && v.Status == VoucherStatus.Posted
                        && v.VoucherDate >= fromDate && v.VoucherDate <= toDate
                        && v.VoucherType != null
                        && (v.VoucherType.Category == VoucherCategory.Sales
                            || v.VoucherType.Category == VoucherCategory.PosInvoice));

        // Per-line deltas: lines of every source category count as stored.
        var movement = await sourceVouchers
            .SelectMany(v => v.ItemLines
                .Where(il => groupItemIds == null || groupItemIds.Contains(il.StockItemId))
                .Select(il => new
                {
                    il.StockItemId,
                    SignedQty = il.Quantity,
                    SignedValue = il.Amount > 0m ? il.Amount : il.Quantity * il.Rate
                }))
            .GroupBy(x => x.StockItemId)
            .Select(g => new { StockItemId = g.Key, QuantitySold = g.Sum(x => x.SignedQty), SalesValue = g.Sum(x => x.SignedValue) })
            .Where(x => x.QuantitySold > 0) // only items with a positive net quantity
            .OrderByDescending(x => x.QuantitySold)
            .ToListAsync(cancellationToken);

        // Group totals: sums across the ENTIRE matching set, not just the top N.
        var groupTotalQuantity = movement.Sum(x => x.QuantitySold);
        // These totals cover only items that survived the positive-net-quantity filter, so items
        // with zero or negative net movement add nothing to either total.
        var groupTotalSalesValue = movement.Sum(x => x.SalesValue);

        // Cap the ordered set to the top take; the percentages are relative to the group TOTALS.
        var topMovement = movement
            .Take(request.Take)
            .ToList();

        // --- 4. Enrich the (small) source list with unit symbol and item name ---------------------------------------
        var itemIds = topMovement.Select(r => r.StockItemId).ToList();
        // Ids with no matching stock item are simply absent from the dictionary, so the lookup
        // below leaves the item null.
        var itemInfo = await _db.StockItems.AsNoTracking()
            .Include(s => s.Unit)
            .Where(s => itemIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        var items = topMovement.Select(r =>
        {
            // A missing item leaves item null, which produces the "(unknown item)" name and a null
            // unit symbol.
            itemInfo.TryGetValue(r.StockItemId, out var item);
            // Each share is taken against the unrounded group totals and rounded to 2 places, e.g.
            // 30 sold out of 120 gives 25.00. A zero total yields 0 rather than dividing by zero.
            var movementPct = groupTotalQuantity == 0 ? 0m : Math.Round(r.QuantitySold / groupTotalQuantity * 100, 2, MidpointRounding.AwayFromZero);
            var contributionPct = groupTotalSalesValue == 0 ? 0m : Math.Round(r.SalesValue / groupTotalSalesValue * 100, 2, MidpointRounding.AwayFromZero);
            return new TopMovingStockItemDto(
                r.StockItemId,
                item?.Name ?? "(unknown item)",
                item?.Unit?.Symbol,
                QuantitySold: r.QuantitySold,
                SalesValue: Math.Round(r.SalesValue, 2, MidpointRounding.AwayFromZero),
                QtyOccupancyPercent: movementPct,
                ValueOccupancyPercent: contributionPct);
        }).ToList();

        // Only the final sales-value total is rounded here; the per-item percentages were already
        // computed from the unrounded totals.
        return new TopMovingStockItemsDto(
            fromDate, toDate,
            items,
            itemGroupName,
            GroupTotalQuantity: groupTotalQuantity,
            GroupTotalSalesValue: Math.Round(groupTotalSalesValue, 2, MidpointRounding.AwayFromZero));
    }
}
