using System.Linq.Expressions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.TallyImport;

/// <summary>
/// A voucher reduced to the facts the duplicate test needs. Defined on its own
/// type so both the "existing" side (ERP rows) and the "incoming" side (Tally
/// envelope) go through the same normalisation.
/// </summary>
public sealed record TallyVoucherFacts(
    Guid Id, Guid TypeId, string Number, DateOnly Date, VoucherStatus Status, decimal Debit, string Signature,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// Two entries match only when the date, the rounded debit and the ledger set all agree. A zero or
/// negative debit, or an empty ledger set, never matches, even itself.
/// </summary>
public static class TallyVoucherFingerprint
{
    /// <summary>
    /// Half a cent: after rounding to 2 places, any two debits closer than this are equal, e.g.
    /// 100.13 and 100.13 match but 100.13 and 100.14 do not.
    /// </summary>
    private const decimal DebitTolerance = 0.005m;

    /// <summary>Canonical ledger set of a voucher: its ledger ids, de-duplicated and in a fixed order.</summary>
    public static string LedgerSignature(IEnumerable<Guid> ledgerIds) =>
        string.Join(',', ledgerIds.Distinct().OrderBy(x => x));

    /// <summary>
    /// The duplicate test between two parsed vouchers. Deliberately blind to the voucher number.
    /// </summary>
    public static bool IsSameEntry(DateOnly dateA, decimal debitA, string signatureA, DateOnly dateB, decimal debitB, string signatureB) =>
        dateA == dateB
        && debitA > 0m
        && Math.Abs(debitA - debitB) < DebitTolerance
        && signatureA.Length > 0
        && signatureA == signatureB;

    /// <summary>The same duplicate test, on two <see cref="TallyVoucherFacts"/>.</summary>
    public static bool IsSameEntry(TallyVoucherFacts a, TallyVoucherFacts b) =>
        IsSameEntry(a.Date, a.Debit, a.Signature, b.Date, b.Debit, b.Signature);

    /// <summary>
    /// Loads a company's vouchers (narrowed by <paramref name="where"/>) with the ledger set and
    /// the total debit, ready for the duplicate test.
    /// </summary>
    public static async Task<List<TallyVoucherFacts>> LoadAsync(
        IApplicationDbContext db, Guid companyId, System.Linq.Expressions.Expression<Func<Voucher, bool>> where,
        CancellationToken ct)
    {
        // The rows are read-only facts, so no tracking is needed. The company filter comes before
        // the caller's filter and always applies.
        IQueryable<Voucher> query = db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId)
            .Where(where);

        // Debit is summed and the ledger ids are listed inside the query, one row per voucher. A
        // voucher with no debit lines sums to zero, so it never counts as a duplicate.
        var rows = await query
            .Select(v => new
            {
                v.Id,
                v.VoucherTypeId,
                v.VoucherNumber,
                v.VoucherDate,
                v.Status,
                v.CreatedAtUtc,
                Debit = v.Lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount),
                Ledgers = v.Lines.Select(l => l.LedgerId).ToList()
            })
            .ToListAsync(ct);

        // Debit is rounded to 2 places (away from zero) here so both sides compare on the same
        // scale, e.g. 100.125 becomes 100.13.
        return rows.Select(r => new TallyVoucherFacts(
                r.Id, r.VoucherTypeId, r.VoucherNumber, r.VoucherDate, r.Status,
                Math.Round(r.Debit, 2, MidpointRounding.AwayFromZero),
                LedgerSignature(r.Ledgers),
                r.CreatedAtUtc))
            .ToList();
    }
}
