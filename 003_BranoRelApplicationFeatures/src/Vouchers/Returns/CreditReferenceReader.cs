using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Returns;

/// <summary>
/// Reads the adjustment (reference) rows of credit/debit notes, shaped for
/// the credit/debit note screens, together with the bill-wise usage of each
/// note's own bill reference.
/// </summary>
internal static class CreditReferenceReader
{
    /// <summary>
    /// This overload keeps every held amount, including any from the voucher being edited.
    /// </summary>
    public static Task<List<CreditReferenceDto>> ReadAsync(
        IApplicationDbContext db, Guid companyId, IReadOnlyCollection<Guid> voucherIds, CancellationToken ct)
        => ReadAsync(db, companyId, voucherIds, null, ct);

    /// <summary>
    /// Reads adjustment rows for the given credit notes. When
    /// <paramref name="excludeVoucherId"/> is set, amounts held by that
    /// voucher are left out.
    /// </summary>
    public static async Task<List<CreditReferenceDto>> ReadAsync(
        IApplicationDbContext db, Guid companyId, IReadOnlyCollection<Guid> voucherIds,
        Guid? excludeVoucherId, CancellationToken ct)
    {
        // Only the company filter sits on the reference rows. The joined voucher is matched by id
        // alone.
        var refs = await db.CreditNoteReferences
            .Where(r => r.CompanyId == companyId && voucherIds.Contains(r.VoucherId))
            .Join(db.Vouchers, r => r.VoucherId, v => v.Id, (r, v) => new { r, v.VoucherNumber, v.VoucherDate, v.Status })
            .ToListAsync(ct);

        var invoiceIds = refs.Where(x => x.r.SourceInvoiceVoucherId != null).Select(x => x.r.SourceInvoiceVoucherId!.Value).ToList();
        // With no source invoices, the query is skipped and no invoice numbers are shown.
        var invoiceNumbers = invoiceIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Vouchers.AsNoTracking()
                .Where(v => v.CompanyId == companyId && invoiceIds.Contains(v.Id))
                .ToDictionaryAsync(v => v.Id, v => v.VoucherNumber, ct);

        // Party ledgers and the rows' own ledgers are named from one lookup.
        var nameIds = refs.Where(x => x.r.PartyLedgerId != null).Select(x => x.r.PartyLedgerId!.Value).ToList();
        // Each row's own ledger is added after the party ledgers, so both kinds of name come from
        // one query. Duplicate ids are allowed in the list.
        nameIds.AddRange(refs.Select(x => x.r.LedgerId));
        var ledgerNames = await db.Ledgers.AsNoTracking()
            .Where(l => nameIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, l => l.Name, ct);

        var ownIds = refs.Select(x => x.r.VoucherId).Distinct().ToList();
        var ledgerIds = refs.Select(x => x.r.LedgerId).Distinct().ToList();
        // Numbers are trimmed but keep their case here, because the query compares them exactly. A
        // stored reference that differs in case or spacing is not loaded, even though the
        // in-memory match below would accept it.
        var numbers = refs.Select(x => x.VoucherNumber.Trim()).Distinct().ToList();

        // Existing bill allocations in the rows' ledgers matching each row's voucher number.
        var existing = await (
                from a in db.BillAllocations.AsNoTracking()
                join l in db.VoucherLines.AsNoTracking() on a.VoucherLineId equals l.Id
                join v in db.Vouchers.AsNoTracking() on l.VoucherId equals v.Id
                where v.CompanyId == companyId && ledgerIds.Contains(l.LedgerId) && numbers.Contains(a.BillReference)
                select new
                {
                    VoucherId = v.Id, v.VoucherNumber, BillRefType = a.RefType, a.Amount, l.Side,
                    l.LedgerId, a.BillReference, v.VoucherDate, v.VoucherTypeId, v.Status
                })
            .ToListAsync(ct);

        var typeIds = existing.Select(a => a.VoucherTypeId).Distinct().ToList();
        // A voucher type with no name found falls back to "Voucher" in the usage rows.
        var typeNames = typeIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.VoucherTypes.AsNoTracking()
                .Where(t => typeIds.Contains(t.Id))
                .ToDictionaryAsync(t => t.Id, t => t.Name, ct);

        var result = new List<CreditReferenceDto>();
        // Rows are grouped by ledger and by voucher number trimmed and upper-cased, so notes whose
        // numbers differ only in case or surrounding spaces share one set of bill figures.
        foreach (var group in refs.GroupBy(x => new ValueTuple<Guid, string>(x.r.LedgerId, x.VoucherNumber.Trim().ToUpperInvariant())))
        {
            // The match on bill reference ignores case and outer spaces, to agree with the grouping
            // key.
            var matches = existing
                .Where(a => a.LedgerId == group.Key.Item1
                    && string.Equals(a.BillReference.Trim(), group.Key.Item2, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Debit entries against the note's bill are the amounts already used. Credit entries
            // are the note's own amount. Entries on any other side fall into neither total.
            // Cancelled vouchers and the voucher being edited (excludeVoucherId) use nothing.
            var debits = matches.Where(a => a.Side == BalanceType.Debit && a.Status != VoucherStatus.Cancelled
                                            && (excludeVoucherId == null || a.VoucherId != excludeVoucherId)).ToList();
            var credits = matches.Where(a => a.Side == BalanceType.Credit).ToList();
            var usedAmount = debits.Sum(a => a.Amount);
            var creditAmount = credits.Sum(a => a.Amount);

            // Every voucher that adjusted the note's bill, oldest first.
            var usages = debits
                .GroupBy(a => new { a.VoucherId, a.VoucherNumber, a.VoucherDate, a.VoucherTypeId })
                .Select(g => new CreditReferenceUsageDto(
                    g.Key.VoucherId,
                    g.Key.VoucherNumber,
                    g.Key.VoucherDate,
                    typeNames.GetValueOrDefault(g.Key.VoucherTypeId) ?? "Voucher",
                    g.Sum(a => a.Amount)))
                .OrderBy(u => u.VoucherDate).ThenBy(u => u.VoucherNumber)
                .ToList();

            // Every row in a group gets the same credit, used and usage figures.
            foreach (var x in group.OrderBy(n => n.VoucherDate).ThenBy(n => n.r.CreatedAtUtc))
            {
                var partyName = x.r.PartyLedgerId is { } partyId ? ledgerNames.GetValueOrDefault(partyId) : null;
                var invoiceNumber = x.r.SourceInvoiceVoucherId is { } invoiceId ? invoiceNumbers.GetValueOrDefault(invoiceId) : null;
                var number = x.VoucherNumber.Trim();
                var label = x.r.Kind == CreditReferenceKind.Exchange ? "Exchange" : "Sales return";

                // Only a posted, redeemable note has anything left to use; the others say why not.
                var problem = x.Status == VoucherStatus.Cancelled ? $"{label} {number} was cancelled."
                    : !x.r.IsRedeemable ? $"{label} {number} was settled when it was made - it cannot be used on a bill."
                    : x.Status != VoucherStatus.Posted ? $"{label} {number} is not posted yet."
                    : null;
                var available = problem is null ? Math.Max(0m, creditAmount - usedAmount) : 0m;

                result.Add(new CreditReferenceDto(
                    x.r.VoucherId,
                    x.r.Kind,
                    number,
                    x.VoucherDate,
                    x.r.CustomerName ?? partyName ?? string.Empty,
                    x.r.PartyLedgerId,
                    x.r.LedgerId,
                    creditAmount,
                    usedAmount,
                    available,
                    x.r.IsRedeemable,
                    invoiceNumber ?? string.Empty,
                    usages,
                    x.r.CustomerPhone,
                    problem));
            }
        }

        return result;
    }
}
