/*
 * Looks up the most recent purchase cost for up to 500 stock items in one company. It searches the
 * database for the newest non-draft, non-cancelled, non-invalidated purchase voucher line with a
 * positive rate. It also loads each item's master rates. The pure Resolve step then chooses one
 * price per item by priority: voucher purchase, then master purchase rate, then opening stock
 * rate.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Quotations;

public class GetLastDpPricesQueryHandler : IRequestHandler<GetLastDpPricesQuery, IReadOnlyList<LastDpPriceDto>>
{
    /// <summary>Rate voucher lines (purchase) se aaya.</summary>
    public const string SourcePurchase = "Purchase";
    /// <summary>Item Master ka Purchase Rate — agar voucher se record nahi mila tab fallback.</summary>
    public const string SourceItemMaster = "ItemMaster";
    /// <summary>Item Master ka Opening Stock Rate — jab Purchase Rate bhi nahi hai tab fallback.</summary>
    public const string SourceOpeningStock = "OpeningStock";
    private readonly IApplicationDbContext _db;
    public GetLastDpPricesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<LastDpPriceDto>> Handle(GetLastDpPricesQuery request, CancellationToken ct)
    {
        // 1) Last Purchase rate from purchase voucher lines for the given items (latest voucher date per item, most recent first).
        var ids = request.StockItemIds.Where(i => i != Guid.Empty).Distinct().Take(500).ToList();
        // Guid.Empty ids are dropped, duplicates removed and the list capped at 500 before this
        // check. So an empty or all-empty request returns without touching the database.
        if (ids.Count == 0) return Array.Empty<LastDpPriceDto>();

        // This stays a deferred query and is not run here. Both latestDates and the join below
        // build on it, so its filters apply to both.
        var rows = _db.VoucherItemLines.AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(), il => il.VoucherId, v => v.Id, (il, v) => new { il, v })
            .Where(x => ids.Contains(x.il.StockItemId) && x.v.CompanyId == request.CompanyId
                        && (int)x.v.VoucherType.Category == (int)BranoRel.Domain.Enums.VoucherCategory.Purchase
                        && (int)x.v.Status != (int)BranoRel.Shared.Enums.InvoiceStatus.Cancelled
                        && (int)x.v.Status != (int)BranoRel.Shared.Enums.InvoiceStatus.Draft
                        && (int)x.v.Status != (int)BranoRel.Shared.Enums.InvoiceStatus.Invalidated
                        && x.il.Rate > 0)
            .Select(x => new { x.il.StockItemId, x.il.Rate, Date = x.v.VoucherDate, x.v.CreatedAtUtc });

        // Picks each item's highest VoucherDate, as a subquery that is not run on its own.
        var latestDates = rows.GroupBy(x => x.StockItemId)
            .Select(g => new { StockItemId = g.Key, Date = g.Max(x => x.Date) });

        // Joining back on item and date keeps every line from that latest day. So an item bought
        // on two vouchers dated the same day yields two rows here.
        var purchases = await rows
            .Join(latestDates, x => new { x.StockItemId, x.Date }, d => new { d.StockItemId, d.Date }, (x, d) => x)
            .ToListAsync(ct);

        // Sorting by CreatedAtUtc within the same date decides which same-day row comes first for
        // an item. If vouchers were created at 09:00 at rate 10 and 15:00 at rate 12, the rate-12
        // row comes first and Resolve keeps it.
        var perItemNewest = purchases.OrderByDescending(x => x.Date).ThenByDescending(x => x.CreatedAtUtc)
            .Select(p => (p.StockItemId, p.Rate, (DateOnly?)p.Date));

        // 2) Item Master defaults (purchase rate + opening stock rate) — voucher na milne par fallback.
        var masters = await _db.StockItems.AsNoTracking()
            .Where(s => ids.Contains(s.Id) && s.CompanyId == request.CompanyId)
            .Select(s => new { s.Id, s.PurchaseRate, s.OpeningStockRate })
            .ToListAsync(ct);

        return Resolve(ids, perItemNewest, masters.Select(i => (i.Id, i.PurchaseRate, i.OpeningStockRate)));
    }

    /// <summary>Pure resolution: VOUCHER MOST RECENT purchase pehle; phir Item Master `PurchaseRate`;
    /// phir Item Master `OpeningStockRate`.</summary>
    internal static IReadOnlyList<LastDpPriceDto> Resolve(
        IEnumerable<Guid> itemIds,
        IEnumerable<(Guid StockItemId, decimal Rate, DateOnly? BillDate)> purchasesNewestFirst,
        IEnumerable<(Guid Id, decimal PurchaseRate, decimal OpeningStockRate)> masters)
    {
        var newestPerItem = new Dictionary<Guid, (decimal Rate, DateOnly? BillDate)>();
        // TryAdd keeps only an item's first row, so the input must already be newest-first.
        foreach (var p in purchasesNewestFirst)
            newestPerItem.TryAdd(p.StockItemId, (p.Rate, p.BillDate));
        var masterById = masters.ToDictionary(m => m.Id, m => m);

        var list = new List<LastDpPriceDto>();
        // Output follows the first-seen order of itemIds. An item with no purchase and no positive
        // master rate gets no entry, so the list can be shorter than the input.
        foreach (var itemId in itemIds.Distinct())
        {
            if (newestPerItem.TryGetValue(itemId, out var rec))
            {
                list.Add(new LastDpPriceDto(itemId, rec.Rate, SourcePurchase, rec.BillDate));
                continue;
            }
            // With no purchase, PurchaseRate 0 and OpeningStockRate 12.5, this falls to the else
            // branch and returns 12.5 as OpeningStock with no bill date.
            if (masterById.TryGetValue(itemId, out var m) && m.PurchaseRate > 0)
                list.Add(new LastDpPriceDto(itemId, m.PurchaseRate, SourceItemMaster, default));
            else if (masterById.TryGetValue(itemId, out m) && m.OpeningStockRate > 0)
                list.Add(new LastDpPriceDto(itemId, m.OpeningStockRate, SourceOpeningStock, default));
        }
        return list;
    }
}
