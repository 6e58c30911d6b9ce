namespace BranoRel.Application.Features.Vouchers.Returns;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

/// <summary>
/// Save-time check for a voucher's <b>credit references</b>: the sales-return and
/// exchange credit notes that its debit lines draw on through bill allocations.
///
/// Each <b>distinct</b> reference (case-insensitive, trimmed) on a credit-note
/// ledger may draw at most its remaining balance, summed across every debit line
/// of that ledger that cites it.
/// </summary>
public static class CreditReferenceGuard
{
    /// <summary>
    /// Throws <see cref="BranoRel.Shared.Exceptions.ValidationAppException"/>
    /// when a reference is missing or overdraws.
    /// <c>excludeVoucherId</c> is the voucher being edited (its own lines are
    /// about to be replaced, so they must not count against it).
    /// </summary>
    public static async Task EnsureAsync(
        IApplicationDbContext db, Guid companyId,
        IReadOnlyCollection<VoucherLineInput> lines,
        Guid? excludeVoucherId, CancellationToken ct)
    {
        // Only debit lines that carry bill allocations can draw on a note.
        var debitLedgerIds = lines
            .Where(l => l.Side == BalanceType.Debit && l.BillAllocations is { Count: > 0 })
            .Select(l => l.LedgerId)
            .Distinct()
            .ToList();
        // No qualifying debit lines means nothing to check and no database query.
        if (debitLedgerIds.Count == 0) return;

        // Only ledgers with these two exact names are checked; debit lines on any other ledger
        // pass without a balance check.
        var ledgers = await db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId
                     && debitLedgerIds.Contains(l.Id)
                     && (l.Name == "Sales Return Credit Notes"
                      || l.Name == "Exchange Credit Notes"))
            .Select(l => new { l.Id, l.Name })
            .ToListAsync(ct);

        foreach (var ledger in ledgers)
        {
            var group = lines
                .Where(l => l.LedgerId == ledger.Id && l.Side == BalanceType.Debit)
                .SelectMany(l => l.BillAllocations ?? new())
                .GroupBy(a => a.BillReference.Trim(), StringComparer.OrdinalIgnoreCase);
            // Amounts for the same reference are summed across lines and allocations, so two
            // debits of 60 citing " cn-7" and "CN-7" draw 120 against one note.
            var wanted = group.ToDictionary(
                g => g.Key, g => g.Sum(a => a.Amount), StringComparer.OrdinalIgnoreCase);

            var refs = wanted.Keys.ToList();
            // The label only shapes the user-facing messages.
            var kind = ledger.Name == "Exchange Credit Notes"
                ? "Exchange" : "Sales return";

            // Vouchers on this ledger whose numbers are among the cited references.
            var citers = await db.CreditNoteReferences.AsNoTracking()
                .Join(db.Vouchers.AsNoTracking(),
                      r => r.VoucherId, v => v.Id,
                      (r, v) => new { r, v })
                .Where(x => x.r.CompanyId == companyId
                    && x.r.LedgerId == ledger.Id
                    && refs.Contains(x.v.VoucherNumber))
                .Select(x => x.r.VoucherId)
                .ToListAsync(ct);

            // The picker's own reader, excluding the voucher being edited.
            var known = await CreditReferenceReader.ReadAsync(
                db, companyId, citers, excludeVoucherId, ct);

            // References the reader did not return; their balances are read per bill.
            var unknown = refs.Where(x =>
                !known.Any(k => string.Equals(k.Number.Trim(), x,
                    StringComparison.OrdinalIgnoreCase))).ToList();

            // Balances for references the reader did not return, keyed by reference; a reference
            // absent here as well is treated as not found.
            var spent = await CreditReferenceBalances.ForLedgerAsync(
                db, companyId, ledger.Id, unknown, excludeVoucherId, ct);

            foreach (var (reference, amount) in wanted)
            {
                var foundRows = known.Where(k => string.Equals(k.Number.Trim(), reference,
                        StringComparison.OrdinalIgnoreCase))
                    .ToList();

                decimal available;
                // The reader's explanation, when nothing is left on the note.
                string? missingReason = null;
                if (foundRows.Count > 0)
                {
                    // Several reader rows with the same number are added together before the
                    // comparison.
                    available = foundRows.Sum(m => m.Available);
                    // The reader's first non-null problem text replaces the generic "fully used"
                    // message only when nothing is left.
                    if (available <= 0)
                        missingReason = foundRows.Select(m => m.Problem).FirstOrDefault(p => p is not null);
                }
                // Stored spellings that differ only in letter case are added together.
                else if (spent.Any(kv => string.Equals(kv.Key, reference, StringComparison.OrdinalIgnoreCase)))
                    available = Math.Max(0, Math.Round(spent.Where(kv => string.Equals(kv.Key, reference,
                        StringComparison.OrdinalIgnoreCase)).Sum(kv => kv.Value), 2, MidpointRounding.AwayFromZero));
                else
                {
                    var problems = new Dictionary<string, string[]>();
                    // The first reference that fails stops the save; later references and ledgers
                    // are not reported.
                    problems["Lines"] = new[] { $"{kind} {reference} was not found - check the number (or pick it with Find)." };
                    throw new ValidationAppException(problems);
                }

                // A half-paisa tolerance lets an amount that matches the balance after rounding
                // pass, e.g. 100.004 drawn against 100.00 available is accepted, 100.01 is
                // refused.
                if (amount > available + 0.005m)
                {
                    var problems = new Dictionary<string, string[]>();
                    problems["Lines"] = new[] { available <= 0
                        ? missingReason
                            ?? $"{kind} {reference} is already fully used."
                        : $"{kind} {reference} has only ₹{available:N2} left - ₹{amount:N2} cannot be used." };
                    throw new ValidationAppException(problems);
                }
            }
        }
    }
}
