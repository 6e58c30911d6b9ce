/*
 * Builds the quotation register for one company by joining each quotation to its voucher and
 * keeping rows where both belong to the requested company. It can narrow the rows by voucher date
 * and loads at most 1000 of them, newest first. Ledger names for the parties come from one second
 * query. Each row's stored lines are then parsed and summarised for the count, total and markup,
 * and StatusOf sets the status.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Quotations;

/// <summary>Lists quotations with derived status and totals for the register.</summary>
public class GetQuotationsQueryHandler : IRequestHandler<GetQuotationsQuery, IReadOnlyList<QuotationListItemDto>>
{
    private readonly IApplicationDbContext _db;
    public GetQuotationsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<QuotationListItemDto>> Handle(GetQuotationsQuery request, CancellationToken ct)
    {
        var query = from q in _db.VoucherQuotations.AsNoTracking()
                    join v in _db.Vouchers.AsNoTracking() on q.VoucherId equals v.Id
                    where q.CompanyId == request.CompanyId && v.CompanyId == request.CompanyId
                    select new { Q = q, V = v };

        // Both date bounds are inclusive, and each bound applies only when it is supplied.
        if (request.FromDate is { } from) query = query.Where(x => x.V.VoucherDate >= from);
        if (request.ToDate is { } to) query = query.Where(x => x.V.VoucherDate <= to);

        // Take runs after the ordering, so the cap keeps the 1000 newest vouchers, with ties on
        // date broken by creation time.
        var rows = await query
                        .OrderByDescending(x => x.V.VoucherDate).ThenByDescending(x => x.V.CreatedAtUtc)
                        .Select(x => new
                        {
                            x.V.Id,
                            x.V.VoucherNumber,
                            x.V.VoucherDate,
                            x.V.PartyLedgerId,
                            x.V.BuyerName,
                            x.V.Status,
                            x.V.ConvertedToInvoiceVoucherId,
                            x.Q.DocumentTitle,
                            x.Q.ValidUntil,
                            x.Q.LinesJson
                        })
                        .Take(1000)
                        .ToListAsync(ct);

        var ledgerIds = rows.Where(r => r.PartyLedgerId.HasValue).Select(r => r.PartyLedgerId!.Value).Distinct().ToList();
        // With no linked ledgers, the second database query is skipped.
        var ledgerNames = ledgerIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.Ledgers.AsNoTracking().Where(l => ledgerIds.Contains(l.Id))
                .ToDictionaryAsync(l => l.Id, l => l.Name, ct);

        // Today is read once, so every row in the result is judged against the same date.
        var today = BusinessClock.Today;
        return rows.Select(r =>
        {
            var lines = QuotationMath.ParseLines(r.LinesJson);
            var summary = QuotationMath.Summarise(lines);
            // A non-blank buyer name wins, then the linked ledger's name, and an empty string is
            // used when neither is found.
            var partyName = string.IsNullOrWhiteSpace(r.BuyerName)
                ? (r.PartyLedgerId.HasValue && ledgerNames.TryGetValue(r.PartyLedgerId.Value, out var n) ? n : "")
                : r.BuyerName!;

            return new QuotationListItemDto(
                r.Id, r.VoucherNumber, r.VoucherDate, r.PartyLedgerId, partyName,
                r.DocumentTitle, r.ValidUntil, lines.Count, summary.TotalAmount, summary.MarkupPercent,
                StatusOf(r.Status, r.ConvertedToInvoiceVoucherId, r.ValidUntil, today),
                r.ConvertedToInvoiceVoucherId);
        }).ToList();
    }

    /// <summary>Maps voucher state to a display status.</summary>
    internal static string StatusOf(VoucherStatus status, Guid? convertedTo, DateOnly? validUntil, DateOnly today)
    {
        // The checks are ordered, so a cancelled voucher that was converted still shows Cancelled.
        // A quotation is Expired only when its ValidUntil is before today, so one valid until
        // today is still Open.
        if (status is VoucherStatus.Cancelled) return "Cancelled";
        if (convertedTo.HasValue) return "Converted";
        if (validUntil is { } vu && vu < today) return "Expired";
        return "Open";
    }
}
