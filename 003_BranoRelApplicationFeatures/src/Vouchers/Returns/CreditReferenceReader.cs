using BranoRel.Application.Common.Interfaces;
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

        // Existing bill references in the rows' ledgers matching each row's voucher number.
        var existing = await db.BillReferences.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted && ledgerIds.Contains(a.LedgerId) && numbers.Contains(a.BillReference))
            .Select(a => new
            {
                a.VoucherId, a.VoucherNumber, a.BillRefType, a.Amount, a.Side,
                a.LedgerId, a.BillReference, a.VoucherDate, a.VoucherTypeId, a.IsReference
            })
            .ToListAsync(ct);

        var typeIds = existing.Select(a => a.VoucherTypeId).Distinct().ToList();
        // A voucher type with no name found falls back to "Voucher" in the usage rows.
        var typeNames = typeIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.VoucherTypes.AsNoTracking()
                .Where(t => typeIds.Contains(t.Id))
                .ToDictionaryAsync(t => t.Id, t => t.Name, ct);

        // Held amounts of the notes' own allocation lines.
        var heldRows = await db.BillAllocationLines.AsNoTracking()
            .Where(l => !l.IsDeleted
                     && ownIds.Contains(l.VoucherId) && ledgerIds.Contains(l.LedgerId)
                     && l.Voucher!.Status != VoucherStatus.Cancelled)
            .Where(l => excludeVoucherId == null || l.VoucherId != excludeVoucherId)
            .Select(l => new { l.VoucherId, l.LedgerId, l.Amount })
            .ToListAsync(ct);

        var result = new List<CreditReferenceDto>();
        // Rows are grouped by ledger and by voucher number trimmed and upper-cased, so notes whose
        // numbers differ only in case or surrounding spaces share one set of bill figures.
        foreach (var group in refs.GroupBy(x => new ValueTuple<Guid, string>(x.r.LedgerId, x.VoucherNumber.Trim().ToUpperInvariant())))
        {
            // Rows flagged as references are left out, so only the bill's own entries count. The
            // match on bill reference ignores case and outer spaces, to agree with the grouping
            // key.
            var matches = existing
                .Where(a => a.LedgerId == group.Key.Item1 && !a.IsReference
                    && string.Equals(a.BillReference.Trim(), group.Key.Item2, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Debit entries against the note's bill are the amounts already used. Credit entries
            // are the note's own amount. Entries on any other side fall into neither total.
            var debits = matches.Where(a => a.Side == BalanceType.Debit).ToList();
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

            // Every row in a group gets the same credit, used and usage figures. Only the held
            // amount is worked out per row.
            foreach (var x in group.OrderBy(n => n.VoucherDate).ThenBy(n => n.r.CreatedAtUtc))
            {
                // Held is summed per voucher and ledger. If a voucher has two rows in the same
                // ledger, both show the same total.
                var held = heldRows
                    .Where(l => l.VoucherId == x.r.VoucherId && l.LedgerId == x.r.LedgerId)
                    .Sum(l => l.Amount);
                var partyName = x.r.PartyLedgerId is { } partyId ? ledgerNames.GetValueOrDefault(partyId) : null;
                var invoiceNumber = x.r.SourceInvoiceVoucherId is { } invoiceId ? invoiceNumbers.GetValueOrDefault(invoiceId) : null;

                // The summary text lists each usage as its number and date, for example "CN-5 of
                // 03-04-2024, CN-9 of 10-04-2024".
                result.Add(new CreditReferenceDto(
                    x.r.Id,
                    x.r.VoucherId,
                    x.VoucherNumber.Trim(),
                    x.VoucherDate,
                    x.Status,
                    x.r.LedgerId,
                    ledgerNames.GetValueOrDefault(x.r.LedgerId) ?? string.Empty,
                    x.r.PartyLedgerId,
                    partyName,
                    x.r.SourceInvoiceVoucherId,
                    invoiceNumber,
                    creditAmount,
                    usedAmount,
                    held,
                    usages,
                    string.Join(", ", usages.Select(u => $"{u.VoucherNumber} of {u.VoucherDate:dd-MM-yyyy}"))));
            }
        }

        return result;
    }
}
