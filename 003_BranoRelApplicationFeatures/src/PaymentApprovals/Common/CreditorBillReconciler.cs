using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PaymentApprovals.Common;

/// <summary>
/// The "True Net" credit reconciliation (per-bill): the per-ledger true-net credit
/// is computed from the ledger opening plus the posted voucher lines (opening + Cr - Dr),
/// and any excess of the bills over that true net is removed bill by bill.
/// The true net is allocated per-bill via <see cref="Reconcile"/>.
/// </summary>
public static class CreditorBillReconciler
{
    // Minimal per-bill view (no EF entity leaks into the reconcile core).
    public record BillAmount(int Index, DateOnly? BillDate, decimal PendingAmount);

    /// <summary>
    /// Per-bill equivalent of the ledger true-net (sum(bills) - trueNet), oldest
    /// first, consuming each bill's full amount BEFORE partially reducing the
    /// next. Unknown BillDate sorts last; original index breaks ties for stability.
    /// Returns the input unchanged when within tolerance or nothing to cap.
    /// </summary>
    public static List<BillAmount> Reconcile(List<BillAmount> bills, decimal trueNetCredit)
    {
        if (bills.Count == 0) return bills;
        // Example: bills of 100 and 50 against a true net of 120 give an excess of 30, taken from
        // the older bill, leaving 70 and 50.
        decimal over = bills.Sum(b => b.PendingAmount) - trueNetCredit;
        // An excess of half a cent or less counts as rounding, and a true net above the bill total
        // never raises any bill.
        if (over <= 0.005m) return bills;

        // Bills with no date sort after every dated bill, and the original index keeps equal dates
        // in input order, so the trimming is repeatable.
        var candidates = bills.OrderBy(b => b.BillDate ?? DateOnly.MaxValue)
                              .ThenBy(b => b.Index)
                              .ToList();
        decimal remainingOver = over;
        var result = new List<BillAmount>();
        foreach (var c in candidates)
        {
            // Once the excess is used up, every later bill passes through at its full amount.
            if (remainingOver <= 0.005m) { result.Add(c); continue; }
            decimal reduce = Math.Min(c.PendingAmount, remainingOver);
            remainingOver -= reduce;
            decimal newPending = c.PendingAmount - reduce;
            // A bill cut to half a cent or less is dropped from the result, so the list can come
            // back shorter than the input.
            if (newPending > 0.005m) result.Add(c with { PendingAmount = newPending });
        }
        return result;
    }

    /// <summary>
    /// The per-ledger true-net credit: ledger.OpeningBalance
    /// (normalised) + sum(voucher lines: Side==Cr -> +Amount,
    /// Side==Dr -> -Amount) over posted vouchers dated &lt;= asOfDate.
    /// Settlement allocations are NOT netted here. Reconcile() consumes
    /// this as b.Bills.Sum(PendingAmount) - trueNet.
    /// The voucher lines for all requested ledgers are read in ONE query and
    /// grouped by LedgerId in memory.
    /// </summary>
    public static async Task<Dictionary<Guid, decimal>> ComputeTrueNetCreditByLedgerAsync(
        IApplicationDbContext db, Guid companyId, DateOnly asOfDate,
        IReadOnlyCollection<Guid> ledgerIds, CancellationToken ct)
    {
        if (ledgerIds.Count == 0)
            return new Dictionary<Guid, decimal>();

        // Lines join vouchers on VoucherId; posted-only status, date cutoff,
        // company pin. Side+Amount are loaded so Cr and Dr can be summed in memory.
        var voucherLines = await (
            from line in db.VoucherLines.AsNoTracking()
            join voucher in db.Vouchers.AsNoTracking() on line.VoucherId equals voucher.Id
            where voucher.CompanyId == companyId
                  && voucher.Status == VoucherStatus.Posted
                  && voucher.VoucherDate <= asOfDate
                  && ledgerIds.Contains(line.LedgerId)
            select new { line.LedgerId, line.Side, line.Amount })
            .ToListAsync(ct);

        var linesByLedger = voucherLines.ToLookup(l => l.LedgerId);

        var ledgers = await db.Ledgers.AsNoTracking()
            .Where(l => ledgerIds.Contains(l.Id))
            .Select(l => new { l.Id, l.OpeningBalance, l.OpeningBalanceType })
            .ToDictionaryAsync(l => l.Id, ct);

        var result = new Dictionary<Guid, decimal>();
        // Every requested id gets an entry, even when nothing was found for it.
        foreach (var ledgerId in ledgerIds)
        {
            // A ledger id with no ledger row starts from an opening of zero and uses only its
            // voucher lines.
            decimal opening = 0m;
            if (ledgers.TryGetValue(ledgerId, out var ledger))
                opening = ledger.OpeningBalanceType == BalanceType.Credit
                    ? ledger.OpeningBalance
                    : -ledger.OpeningBalance;
            // A lookup returns an empty sequence for a missing key, so a ledger with no lines gets
            // only its opening.
            var lines = linesByLedger[ledgerId];
            decimal creditAmount = lines.Where(l => l.Side == BalanceType.Credit).Sum(l => l.Amount);
            decimal debitAmount  = lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount);
            result[ledgerId] = opening + creditAmount - debitAmount;
        }

        return result;
    }
}
