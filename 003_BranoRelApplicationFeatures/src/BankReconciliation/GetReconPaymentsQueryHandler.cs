/*
 * Builds the reconcile-payments report for one company: a summary of received payments grouped by
 * reconciliation state, plus the unmatched bank statement lines, and a filtered, newest-first list
 * of payments. Each payment is enriched with its sales-order voucher number and buyer, its receipt
 * voucher number and the statement line it is matched to. Awaiting payments also get up to five
 * suggested open lines from BankMatchMath.Candidates. The queries run one after another on the
 * same context, and the open-line pool is loaded only when a returned payment is Awaiting.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BankReconciliation;

/// <summary>Sales orders' payments and their bank-reconciliation state (reconcile payments report).</summary>
public class GetReconPaymentsQueryHandler : IRequestHandler<GetReconPaymentsQuery, ReconPaymentsResultDto>
{
    /// <summary>
    /// Caps the payments loaded per request. The cap is applied before the text search, so a search
    /// only narrows these newest rows.
    /// </summary>
    private const int MaxRows = 300;

    private readonly IApplicationDbContext _db;
    private readonly IDateTimeProvider _clock;

    public GetReconPaymentsQueryHandler(IApplicationDbContext db, IDateTimeProvider clock) { _db = db; _clock = clock; }

    public async Task<ReconPaymentsResultDto> Handle(GetReconPaymentsQuery request, CancellationToken ct)
    {
        var companyId = request.CompanyId;

        // Summary counts and amounts across the company's active payments (header stat strip).
        var active = _db.OrderPayments.AsNoTracking()
            .Where(p => p.CompanyId == companyId && p.Status == OrderPaymentStatus.Received);
        // Yields one row per ReconStatus that actually occurs. A status with no payments has no
        // row, which is why the summary below falls back to zero.
        var counts = await active
            .GroupBy(p => p.ReconStatus)
            .Select(g => new { Status = g.Key, Count = g.Count(), Amount = g.Sum(x => x.Amount) })
            .ToListAsync(ct);
        var awaiting = counts.FirstOrDefault(c => c.Status == PaymentReconStatus.Awaiting);
        var credited = counts.FirstOrDefault(c => c.Status == PaymentReconStatus.Credited);
        var notCredited = counts.FirstOrDefault(c => c.Status == PaymentReconStatus.NotCredited);
        // Grouping on a constant folds every unmatched line into one aggregate row. With no
        // unmatched lines there is no group, FirstOrDefaultAsync returns null, and the summary
        // shows 0 lines and 0m. Only the Credit column is summed.
        var openTotal = await _db.BankStatementLines.AsNoTracking()
            .Where(l => l.CompanyId == companyId && l.Status == BankLineStatus.Unmatched)
            .GroupBy(_ => 1)
            .Select(g => new { Count = g.Count(), Amount = g.Sum(x => x.Credit) })
            .FirstOrDefaultAsync(ct);
        // Amounts are reported only for Awaiting payments and open lines. Credited and NotCredited
        // contribute counts only.
        var summary = new ReconSummaryDto(
            awaiting?.Count ?? 0, awaiting?.Amount ?? 0m,
            credited?.Count ?? 0,
            notCredited?.Count ?? 0,
            openTotal?.Count ?? 0, openTotal?.Amount ?? 0m);

        // A null filter means awaiting, and matching ignores case and surrounding spaces, so " All
        // " becomes "all". Any unrecognised value also falls through to Awaiting.
        var filter = (request.Filter ?? "awaiting").Trim().ToLowerInvariant();
        var q = active;
        q = filter switch
        {
            "credited" => q.Where(p => p.ReconStatus == PaymentReconStatus.Credited),
            "notcredited" => q.Where(p => p.ReconStatus == PaymentReconStatus.NotCredited),
            "all" => q,
            _ => q.Where(p => p.ReconStatus == PaymentReconStatus.Awaiting),
        };

        var payments = await q.OrderByDescending(p => p.ReceivedAtUtc).Take(MaxRows).ToListAsync(ct);

        // Voucher lookup — for both the sales-order label and the linked receipt voucher.
        var soVoucherIds = payments.Select(p => p.SalesOrderVoucherId).Distinct().ToList();
        var receiptVoucherIds = payments.Where(p => p.ReceiptVoucherId.HasValue).Select(p => p.ReceiptVoucherId!.Value).ToList();
        // Sales-order and receipt ids are merged so that one query fetches both kinds of voucher.
        // Distinct removes repeats when several payments share an order.
        var voucherIds = soVoucherIds.Concat(receiptVoucherIds).Distinct().ToList();
        var vouchers = await _db.Vouchers.AsNoTracking()
            .Where(v => voucherIds.Contains(v.Id))
            .Select(v => new { v.Id, v.VoucherNumber, v.BuyerName })
            .ToDictionaryAsync(v => v.Id, ct);

        // Statement lines already matched to a payment.
        var lineIds = payments.Where(p => p.BankStatementLineId.HasValue).Select(p => p.BankStatementLineId!.Value).ToList();
        // Skips the database round trip when no loaded payment is linked to a statement line.
        var matchedLines = lineIds.Count == 0
            ? new Dictionary<Guid, BankStatementLine>()
            : await _db.BankStatementLines.AsNoTracking()
                .Where(l => lineIds.Contains(l.Id))
                .ToDictionaryAsync(l => l.Id, ct);

        // Open statement lines (the matcher's pool) — only needed when some payment is Awaiting.
        List<MatchLine> openMatch;
        Dictionary<Guid, BankStatementLine> openById;
        // Suggestions are computed only for Awaiting payments, so the pool is loaded only if at
        // least one is present.
        if (payments.Any(p => p.ReconStatus == PaymentReconStatus.Awaiting))
        {
            // Only the 5000 most recent unmatched lines by LineDate form the pool, so older lines
            // never appear as suggestions.
            var open = await _db.BankStatementLines.AsNoTracking()
                .Where(l => l.CompanyId == companyId && l.Status == BankLineStatus.Unmatched)
                .OrderByDescending(l => l.LineDate)
                .Take(5000)
                .ToListAsync(ct);
            openMatch = open.Select(ReconciliationPosting.ToMatch).ToList();
            openById = open.ToDictionary(l => l.Id);
        }
        else
        {
            openMatch = new List<MatchLine>();
            openById = new Dictionary<Guid, BankStatementLine>();
        }

        var today = _clock.Today;

        var items = payments.Select(p =>
        {
            // If the voucher is missing, so stays null and the order number and party name become
            // empty strings.
            vouchers.TryGetValue(p.SalesOrderVoucherId, out var so);
            string? receiptNumber = p.ReceiptVoucherId.HasValue && vouchers.TryGetValue(p.ReceiptVoucherId.Value, out var rv)
                ? rv.VoucherNumber
                : null;
            StatementLineDto? matched = p.BankStatementLineId.HasValue && matchedLines.TryGetValue(p.BankStatementLineId.Value, out var l)
                ? ReconciliationPosting.ToDto(l)
                : null;

            // Takes the first five candidates in the order Candidates returns them. Each LineId is
            // resolved through openById, which is built from the same lines as openMatch.
            IReadOnlyList<StatementLineDto> suggestions = p.ReconStatus == PaymentReconStatus.Awaiting
                ? BankMatchMath.Candidates(ReconciliationPosting.ToMatch(p, today), openMatch)
                    .Take(5)
                    .Select(c => ReconciliationPosting.ToDto(openById[c.LineId]))
                    .ToList()
                : Array.Empty<StatementLineDto>();

            return new ReconPaymentDto(
                p.Id,
                p.SalesOrderVoucherId,
                OrderNumber: so?.VoucherNumber ?? string.Empty,
                PartyName: so?.BuyerName ?? string.Empty,
                Method: p.Method.ToString(),
                Amount: p.Amount,
                Reference: p.Reference,
                ReceivedAtUtc: p.ReceivedAtUtc,
                ReconStatus: ReconName(p.ReconStatus),
                ReceiptVoucherId: p.ReceiptVoucherId,
                ReceiptVoucherNumber: receiptNumber,
                ReconNote: p.ReconNote,
                ReconciledAtUtc: p.ReconciledAtUtc,
                MatchedLine: matched,
                Suggestions: suggestions);
        }).ToList();

        var search = request.Search?.Trim();
        if (!string.IsNullOrEmpty(search))
        {
            // Matches order number, party, reference, or the amount formatted as "0.##" in the
            // current culture. For example 1250.50 formats as "1250.5", so searching "1250.50"
            // finds nothing.
            items = items.Where(r => r.OrderNumber.Contains(search, StringComparison.OrdinalIgnoreCase)
                || r.PartyName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || (r.Reference ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase)
                || r.Amount.ToString("0.##").Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // The summary covers all received payments of the company, unaffected by the filter, the
        // row cap or the search.
        return new ReconPaymentsResultDto(summary, items);
    }

    /// <summary>
    /// Any enum value other than the three listed maps to "NotApplicable".
    /// </summary>
    internal static string ReconName(PaymentReconStatus s) => s switch
    {
        PaymentReconStatus.Awaiting => "Awaiting",
        PaymentReconStatus.Credited => "Credited",
        PaymentReconStatus.NotCredited => "NotCredited",
        _ => "NotApplicable",
    };
}
