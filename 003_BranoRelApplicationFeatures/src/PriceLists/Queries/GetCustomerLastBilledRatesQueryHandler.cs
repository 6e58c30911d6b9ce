using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PriceLists.Queries;

/// <summary>
/// Loads, per stock item, the customer's most recent prior sale rate for a given
/// party ledger — the data behind the last-billed column on admin Price Lists.
///
/// Tie-break: latest <c>VoucherDate</c> wins, then latest <c>CreatedAtUtc</c> —
/// so back-dated vouchers do not shadow what was actually keyed in last.
/// </summary>
public class GetCustomerLastBilledRatesQueryHandler
    : IRequestHandler<GetCustomerLastBilledRatesQuery, IReadOnlyDictionary<Guid, decimal>>
{
    private readonly IApplicationDbContext _db;

    public GetCustomerLastBilledRatesQueryHandler(IApplicationDbContext db) => _db = db;

    public Task<IReadOnlyDictionary<Guid, decimal>> Handle(
        GetCustomerLastBilledRatesQuery request, CancellationToken ct)
        => LoadAsync(_db, request.CompanyId, request.LedgerId, request.OnOrBefore, ct);

    /// <summary>
    /// Static so it can be called without the handler; returns an empty dictionary when no
    /// qualifying line exists, and items never sold to the ledger have no entry.
    /// </summary>
    public static async Task<IReadOnlyDictionary<Guid, decimal>> LoadAsync(
        IApplicationDbContext db,
        Guid companyId,
        Guid ledgerId,
        DateTime? onOrBefore,
        CancellationToken ct)
    {
        // Without a cut-off, DateOnly.MaxValue lets every voucher date pass; a cut-off time of day
        // is dropped, so 2024-03-05 17:30 still includes all of 5 March.
        var cutoff = onOrBefore.HasValue
            ? DateOnly.FromDateTime(onOrBefore.Value)
            : DateOnly.MaxValue;

        // Sale lines of the two prior-sale categories, for the party ledger,
        // on or before the cut-off, skipping cancelled, deleted and rejected vouchers.
        var rows = db.VoucherItemLines
            .AsNoTracking()
            .Join(db.Vouchers.AsNoTracking(), il => il.VoucherId, v => v.Id,
                (il, v) => new { il, v })
            .Where(x =>
                x.v.CompanyId == companyId
                && (x.v.VoucherType.Category == VoucherCategory.Sales
                    || x.v.VoucherType.Category == VoucherCategory.SalesOrder)
                && x.v.Status != VoucherStatus.Cancelled
                && x.v.Status != VoucherStatus.Rejected
                && x.v.VoucherDate <= cutoff
                && x.il.Rate > 0
                && (x.v.PartyLedgerId == ledgerId
                    || x.v.Lines.Any(l => l.LedgerId == ledgerId)))
            .Select(x => new
            {
                StockItemId = x.il.StockItemId,
                x.il.Rate,
                Date = x.v.VoucherDate,
                x.v.CreatedAtUtc
            });

        // Latest voucher date per stock item.
        var latestDates = rows
            .GroupBy(x => x.StockItemId)
            .Select(g => new { StockItemId = g.Key, Date = g.Max(x => x.Date) });

        // Keep only the rows on each item's latest date; same-date ties are
        // resolved by PickLatest.
        var latestRows = await rows
            .Join(latestDates,
                x => new { x.StockItemId, x.Date },
                d => new { d.StockItemId, d.Date },
                (x, d) => x)
            .ToListAsync(ct);

        // The join can return several rows per item when vouchers share the latest date, so the
        // final tie-break runs in memory on CreatedAtUtc.
        return PickLatest(latestRows.Select(x => (x.StockItemId, x.Rate, x.Date, x.CreatedAtUtc)));
    }

    /// <summary>
    /// Test seam: the pure tie-break step. Orders rows newest first (VoucherDate,
    /// then CreatedAtUtc) and keeps the first rate per stock item.
    /// </summary>
    internal static IReadOnlyDictionary<Guid, decimal> PickLatest(
        IEnumerable<(Guid Item, decimal Rate, DateOnly Date, DateTimeOffset CreatedAtUtc)> rows)
    {
        // Keyed by stock item id; each value is a single rate above zero.
        var result = new Dictionary<Guid, decimal>();
        // Sorting by Date first keeps PickLatest correct when called directly with rows spanning
        // several dates, not only the pre-filtered ones.
        foreach (var row in rows
            .OrderByDescending(x => x.Date)
            .ThenByDescending(x => x.CreatedAtUtc))
        {
            // TryAdd keeps the first rate seen per item; with rows ordered newest first that is
            // the latest, and later duplicates are ignored rather than throwing.
            result.TryAdd(row.Item, row.Rate);
        }
        return result;
    }
}
