/*
 * Reports stock items that still have quantity on hand but no positive net sales within a date
 * window. The company's books start supplies the default window start. The report can be narrowed
 * to a stock group and its descendants. It runs FIFO costing up to today and looks up item details
 * by id. Each costed item with positive on-hand and no positive net sales becomes a line, sorted
 * by staleness and then by value.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetNonMovingItemsQuery(
    Guid CompanyId,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    Guid? StockGroupId = null
) : IRequest<NonMovingItemsDto>, ICompanyScopedRequest;

public class GetNonMovingItemsQueryHandler
    : IRequestHandler<GetNonMovingItemsQuery, NonMovingItemsDto>
{
    private readonly IApplicationDbContext _db;
    public GetNonMovingItemsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<NonMovingItemsDto> Handle(GetNonMovingItemsQuery request, CancellationToken cancellationToken)
    {
        var today = BusinessClock.Today;
        // A missing company does not throw here. Its books start comes back null, and the window
        // start falls back to five years before today.
        var booksStart = (await _db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken))?.BooksBeginningFrom
            ?? today.AddYears(-5);

        var fromDate = request.FromDate ?? booksStart;
        var toDate = request.ToDate ?? today;

        HashSet<Guid>? targetItemIds = null;
        if (request.StockGroupId.HasValue)
        {
            var allStockGroups = await _db.StockItemGroups.AsNoTracking()
                .Where(g => g.CompanyId == request.CompanyId)
                .ToListAsync(cancellationToken);

            var targetGroupIds = GroupHierarchyHelper.StockGroupAndDescendants(allStockGroups, request.StockGroupId.Value);
            var itemsInGroup = await _db.StockItems.AsNoTracking()
                .Where(s => s.CompanyId == request.CompanyId && s.ItemGroupId.HasValue && targetGroupIds.Contains(s.ItemGroupId.Value))
                .Select(s => s.Id)
                .ToListAsync(cancellationToken);
            targetItemIds = itemsInGroup.ToHashSet();
        }

        // Costing runs up to today rather than toDate, so on-hand quantity and value are current
        // while only the sales check is bounded by the window.
        var fifoByItem = await StockCostingCalculator.ComputeAsync(_db, request.CompanyId, today, cancellationToken);

        var companyItemList = await _db.StockItems.AsNoTracking()
            .Include(s => s.Unit)
            .Include(s => s.ItemGroup)
            .Where(s => s.CompanyId == request.CompanyId)
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        var lines = new List<NonMovingItemLineDto>();

        foreach (var (itemId, fifo) in fifoByItem)
        {
            if (targetItemIds != null && !targetItemIds.Contains(itemId)) continue; // Skip if item filtered out

            var onHand = fifo.RemainingLayers.Sum(l => l.Quantity);
            if (onHand <= 0) continue;

            // allCogs keeps every Sales and DeliveryNote event regardless of date, so lastSale can
            // fall before fromDate.
            var allCogs = fifo.CogsEvents.Where(e => e.Category == VoucherCategory.Sales || e.Category == VoucherCategory.DeliveryNote).ToList();
            var sold = allCogs.Where(e => e.VoucherDate >= fromDate && e.VoucherDate <= toDate).Sum(e => e.Quantity);
            // Credit note quantities are negated before summing. For example, if sold is 5 and the
            // credit-note quantities sum to -2, then returned is 2 and netSold is 3, so the item
            // is skipped as moving.
            var returned = fifo.CogsEvents.Where(e => e.Category == VoucherCategory.CreditNote && e.VoucherDate >= fromDate && e.VoucherDate <= toDate).Sum(e => -e.Quantity);
            var netSold = sold - returned;

            if (netSold > 0) continue; // Skip item if sold in date range (moving)

            var lastSale = allCogs.Count > 0 ? allCogs.Max(e => e.VoucherDate) : (DateOnly?)null;
            // The DayNumber difference gives whole days, so a last sale 30 days ago yields 30.
            // Items never sold get null.
            var days = lastSale.HasValue ? today.DayNumber - lastSale.Value.DayNumber : (int?)null;

            // The lookup result is ignored. An item missing from the dictionary still produces a
            // line, with a placeholder name and a null unit and group.
            companyItemList.TryGetValue(itemId, out var item);
            var stockValue = fifo.RemainingLayers.Sum(l => l.Value);

            lines.Add(new NonMovingItemLineDto(
                StockItemId: itemId,
                ItemName: item?.Name ?? "(unknown item)",
                UnitSymbol: item?.Unit?.Symbol,
                ItemGroupName: item?.ItemGroup?.Name,
                CurrentStockQty: onHand,
                CurrentStockValue: Math.Round(stockValue, 2, MidpointRounding.AwayFromZero),
                LastSaleDate: lastSale,
                DaysSinceLastSale: days,
                NeverSold: lastSale is null
            ));
        }

        // A null DaysSinceLastSale maps to int.MaxValue, so never-sold items sort first. Among
        // equal day counts, larger stock values come first.
        lines = lines
            .OrderByDescending(l => l.DaysSinceLastSale ?? int.MaxValue)
            .ThenByDescending(l => l.CurrentStockValue)
            .ToList();

        return new NonMovingItemsDto(fromDate, toDate, today, lines);
    }
}
