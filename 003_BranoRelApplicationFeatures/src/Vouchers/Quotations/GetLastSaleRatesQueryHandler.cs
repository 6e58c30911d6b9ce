using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Quotations;

/// <summary>
/// Handler for <see cref="GetLastSaleRatesQuery"/>.
/// </summary>
public class GetLastSaleRatesQueryHandler : IRequestHandler<GetLastSaleRatesQuery, IReadOnlyList<LastSaleRateDto>>
{
    private readonly IApplicationDbContext _db;

    /// <summary>Initializes the handler.</summary>
    public GetLastSaleRatesQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<LastSaleRateDto>> Handle(GetLastSaleRatesQuery request, CancellationToken ct)
    {
        // Empty ids are dropped and the list is capped at 500 distinct ids; ids past the cap get
        // no result.
        var ids = request.StockItemIds.Where(i => i != Guid.Empty).Distinct().Take(500).ToList();
        // Nothing to look up, so no database query is run.
        if (ids.Count == 0) return Array.Empty<LastSaleRateDto>();

        // 1) Every final sale line for these items with a positive rate.
        var saleLines =
            from il in _db.VoucherItemLines.AsNoTracking()
            join v in _db.Vouchers.AsNoTracking() on il.VoucherId equals v.Id
            where ids.Contains(il.StockItemId)
                  && v.CompanyId == request.CompanyId
                  && v.Status == VoucherStatus.Posted
                  && (v.VoucherType.Category == VoucherCategory.Sales || v.VoucherType.Category == VoucherCategory.PosInvoice)
                  && il.Rate > 0
            select new
            {
                StockItemId = il.StockItemId,
                il.Rate,
                v.Id,
                Date = v.VoucherDate,
                v.VoucherNumber,
                v.CreatedAtUtc,
                PartyLedgerId = v.PartyLedgerId,
                v.BuyerName,
            };

        // 2) Keep only the lines on each item's most recent sale date.
        var latestDates = saleLines
            .GroupBy(x => x.StockItemId)
            .Select(g => new { StockItemId = g.Key, Date = g.Max(x => x.Date) });
        // Several lines can share an item's latest date (same voucher or several vouchers that
        // day), so more than one row per item may come back; Resolve keeps one.
        var rows = await saleLines
            .Join(latestDates, x => new { x.StockItemId, x.Date }, d => new { d.StockItemId, d.Date }, (x, d) => x)
            .ToListAsync(ct);

        // Stays empty when no party ledger is given, which leaves every party field null in the
        // results.
        var partyRows = new List<(Guid StockItemId, decimal Rate, DateOnly Date, string VoucherNumber, DateTimeOffset CreatedAtUtc)>();

        // 3) If a partyLedgerId was supplied, repeat the lookup restricted to that party: either the
        // voucher's party ledger, or a ledger line on the voucher when no party ledger is set.
        if (request.PartyLedgerId is { } ledgerId && ledgerId != Guid.Empty)
        {
            // A voucher with its own party ledger never matches through its ledger lines, even if
            // one of them posts to this ledger.
            var qualifying = saleLines
                .Where(l => l.PartyLedgerId == ledgerId
                            ||
                            (l.PartyLedgerId == null
                             && _db.VoucherLines.Any(vl => vl.VoucherId == l.Id && vl.LedgerId == ledgerId)));

            // Latest date is taken among this party's lines only, so it can be earlier than the
            // item's overall latest date.
            var grouped = qualifying
                .GroupBy(x => x.StockItemId)
                .Select(g => new { StockItemId = g.Key, Date = g.Max(x => x.Date) });

            var partyRowsFlat = await qualifying
                .Join(grouped, x => new { x.StockItemId, x.Date }, d => new { d.StockItemId, d.Date },
                    (x, d) => new { x.StockItemId, x.Rate, x.Date, x.VoucherNumber, x.CreatedAtUtc })
                .ToListAsync(ct);
            partyRows = partyRowsFlat
                .Select(r => (r.StockItemId, r.Rate, r.Date, r.VoucherNumber, r.CreatedAtUtc))
                .ToList();
        }

        // 4) Resolve names for distinct ledger ids referenced.
        var ledgerLookup = rows.Where(x => x.PartyLedgerId.HasValue).Select(x => x.PartyLedgerId!.Value).Distinct().ToList();
        // Only ledger ids from the overall rows are resolved; party rows carry no buyer name.
        Dictionary<Guid, string> names = new();
        if (ledgerLookup.Count > 0)
        {
            // Ids with no matching ledger fall back to the voucher's buyer name below.
            names = await _db.Ledgers.AsNoTracking()
                .Where(l => ledgerLookup.Contains(l.Id))
                .ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        }

        // The ledger name is preferred; the voucher's free-text buyer name is the fallback.
        return Resolve(ids, rows.Select(x => (
            x.StockItemId, x.Rate, x.Date, x.VoucherNumber, x.CreatedAtUtc,
            x.PartyLedgerId is { } k && names.TryGetValue(k, out var n) ? n : x.BuyerName)), partyRows);
    }

    /// <summary>
    /// Picks the most recent sale row per item from <paramref name="sales"/> and from
    /// <paramref name="partySales"/> (latest date, then latest entry) and builds one result per
    /// item that has at least one of them. Internal so it can be unit-tested in isolation
    /// against synthetic rows.
    /// </summary>
    internal static IReadOnlyList<LastSaleRateDto> Resolve(
        IEnumerable<Guid> itemIds,
        IEnumerable<(Guid StockItemId, decimal Rate, DateOnly Date, string VoucherNumber, DateTimeOffset CreatedAtUtc, string? BuyerName)> sales,
        IEnumerable<(Guid StockItemId, decimal Rate, DateOnly Date, string VoucherNumber, DateTimeOffset CreatedAtUtc)> partySales)
    {
        // Ties on date are broken by the latest CreatedAtUtc; rows equal on both keep an order the
        // grouping does not define.
        var byItemDate = sales
            .OrderByDescending(s => s.Date).ThenByDescending(s => s.CreatedAtUtc)
            .GroupBy(s => s.StockItemId)
            .ToDictionary(g => g.Key, g => g.First());

        var byItemDateParty = partySales
            .OrderByDescending(s => s.Date).ThenByDescending(s => s.CreatedAtUtc)
            .GroupBy(s => s.StockItemId)
            .ToDictionary(g => g.Key, g => g.First());

        var result = new List<LastSaleRateDto>();
        // Results follow the caller's id order; duplicate ids yield one result.
        foreach (var id in itemIds.Distinct())
        {
            var found = byItemDate.TryGetValue(id, out var s1);
            var foundParty = byItemDateParty.TryGetValue(id, out var s2);
            if (!found && !foundParty) continue;

            result.Add(new LastSaleRateDto(
                id,
                foundParty ? s2.Rate : null,
                foundParty ? s2.Date : null,
                foundParty ? s2.VoucherNumber : null,
                found ? s1.Rate : null,
                found ? s1.Date : null,
                found ? s1.VoucherNumber : null,
                found && !string.IsNullOrWhiteSpace(s1.BuyerName) ? s1.BuyerName!.Trim() : null));
        }
        // Holds only items with at least one qualifying sale, so it can be shorter than the id
        // list, or empty.
        return result;
    }
}
