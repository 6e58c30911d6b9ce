using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Common;

/// <summary>
/// Automatic New-vs-Against bill assignment.
///
/// A Payment/Receipt line that settles a party (Creditor/Debtor leg) can arrive without
/// any bill lines. Such a line is allocated FIFO against the party's pending bills, in
/// MEMORY ONLY: the returned lines are a new list and the caller's input is left as it
/// was. Whatever cannot be matched to a pending bill is tagged as an on-account
/// allocation under the voucher number, so the line still allocates in full.
/// </summary>
public static class BillAutoAllocator
{
    /// <summary>
    /// Half a cent: amounts below this count as zero, which absorbs leftovers from rounding to two
    /// decimals.
    /// </summary>
    private const decimal Tolerance = 0.005m;

    /// <summary>
    /// Returns the voucher lines with automatic bill allocations applied to party
    /// settlement lines that came without any. Pure pass-through (same list instance) when
    /// the voucher has no party settlement line to consider, so callers can keep using the
    /// original list.
    /// </summary>
    public static async Task<List<VoucherLineInput>> WithAutoAllocationsAsync(
        IApplicationDbContext db,
        Guid companyId,
        VoucherCategory category,
        DateOnly voucherDate,
        string voucherNumber,
        Guid? excludeVoucherId,
        List<VoucherLineInput> lines,
        CancellationToken cancellationToken)
    {
        if (category is not (VoucherCategory.Payment or VoucherCategory.Receipt))
            return lines;

        // A receipt settles the party on the credit side and a payment on the debit side; only
        // lines on that side are allocated.
        var settlingSide = category == VoucherCategory.Receipt ? BalanceType.Credit : BalanceType.Debit;

        var candidates = lines
            .Where(l => l.Side == settlingSide && (l.BillAllocations == null || l.BillAllocations.Count == 0))
            .Select(l => l.LedgerId)
            .Distinct()
            .ToList();
        if (candidates.Count == 0)
            return lines;

        // Kind per candidate ledger: true = Creditor, false = Debtor.
        var partyKinds = await ResolvePartyKindsAsync(db, companyId, candidates, cancellationToken);
        var wantCreditor = category == VoucherCategory.Payment; // Payment settles Creditor, Receipt settles Debtor
        // Ledgers whose group chain matches neither kind, or the wrong kind for this category, are
        // left untouched.
        var partyIds = candidates.Where(id => partyKinds.TryGetValue(id, out var k) && k == wantCreditor).ToList();
        if (partyIds.Count == 0)
            return lines;

        // The voucher being edited is excluded so that its own earlier allocations do not reduce
        // the pending amounts it is about to reuse.
        var pendingByLedger = (await BillOutstandingCalculator.ComputeAsync(
                db, companyId, voucherDate,
                includePartyIds: partyIds, onAccountPartyIds: partyIds,
                cancellationToken, UnreferencedSettlementMethod.Fifo, excludeVoucherId))
            .Where(b => b.PendingAmount > Tolerance)
            .GroupBy(b => b.LedgerId)
            .ToDictionary(g => g.Key,
                g => g.OrderBy(b => b.BillDate ?? DateOnly.MinValue)
                      .ThenBy(b => b.DueDate ?? DateOnly.MinValue)
                      .ThenBy(b => b.BillReference, StringComparer.OrdinalIgnoreCase)
                      .Select(b => (Ref: b.BillReference, Pending: b.PendingAmount))
                      .ToList());

        var enriched = new List<VoucherLineInput>(lines.Count);
        foreach (var line in lines)
        {
            // Lines that already carry allocations pass through unchanged, even when they are on
            // the settling side.
            if (line.Side != settlingSide || !partyIds.Contains(line.LedgerId)
                || (line.BillAllocations is { Count: > 0 }))
            {
                enriched.Add(line);
                continue;
            }

            var allocations = new List<BillAllocationInput>();
            // Rounding away from zero fixes the amount to whole cents before any split, so the
            // parts always add back to it.
            var remaining = Math.Round(line.Amount, 2, MidpointRounding.AwayFromZero);

            if (pendingByLedger.TryGetValue(line.LedgerId, out var bills))
            {
                for (var i = 0; i < bills.Count && remaining > Tolerance; i++)
                {
                    var (refNo, pending) = bills[i];
                    if (pending <= Tolerance)
                        continue;
                    // Pending is rounded to cents before comparing, so an allocation never carries
                    // more than two decimals and never exceeds the line's rounded amount.
                    var apply = Math.Min(Math.Round(pending, 2, MidpointRounding.AwayFromZero), remaining);
                    if (apply <= Tolerance)
                        continue;
                    // Settle against the known pending bill by its reference.
                    allocations.Add(new BillAllocationInput(BillRefType.AgainstReference, refNo, apply));
                    // Writing the reduced pending back into the shared list means a second line
                    // for the same party starts where the first stopped. With bills of 100 and 50,
                    // lines of 120 and 40 give 100+20, then 30 plus 10 on account.
                    bills[i] = (refNo, pending - apply);
                    remaining -= apply;
                }
            }

            // No (remaining) known pending bill: tag the remainder as an on-account
            // allocation under the voucher number so the line still allocates in full.
            if (remaining > Tolerance)
            {
                allocations.Add(new BillAllocationInput(BillRefType.OnAccount, voucherNumber, remaining));
            }

            // The record copy leaves the caller's line unchanged; only the returned list holds the
            // new allocations.
            enriched.Add(line with { BillAllocations = allocations });
        }

        return enriched;
    }

    /// <summary>True = Creditor party group, false = Debtor party group.</summary>
    private static async Task<Dictionary<Guid, bool>> ResolvePartyKindsAsync(
        IApplicationDbContext db,
        Guid companyId,
        IReadOnlyCollection<Guid> ledgerIds,
        CancellationToken cancellationToken)
    {
        var groups = await db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId })
            .ToListAsync(cancellationToken);
        var groupMap = groups.ToDictionary(g => g.Id);

        var rows = await db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId && ledgerIds.Contains(l.Id))
            .Select(l => new { l.Id, l.AccountGroupId })
            .ToListAsync(cancellationToken);

        var result = new Dictionary<Guid, bool>();
        foreach (var row in rows)
        {
            var kind = ClassifyGroup(row.AccountGroupId);
            if (kind is not null)
                result[row.Id] = kind.Value;
        }
        return result;

        // Creditor | Debtor | null, walking the parent chain by group name.
        bool? ClassifyGroup(Guid? groupId)
        {
            var cursor = groupId;
            var guard = new HashSet<Guid>();
            // The visited set stops the walk on a cyclic parent chain; a group missing from the
            // company's groups also ends it, leaving the ledger unclassified.
            while (cursor.HasValue && guard.Add(cursor.Value))
            {
                if (!groupMap.TryGetValue(cursor.Value, out var g))
                    break;
                // Lowercasing and dropping hyphens and spaces lets "Sundry Creditors",
                // "Trade-Payables" or "trade payable" all match the same keywords.
                var name = g.Name.ToLowerInvariant().Replace("-", "").Replace(" ", "");
                // Creditor keywords are tested before debtor ones, so a group name holding both
                // classifies as Creditor.
                if (name.Contains("creditor") || name.Contains("supplier") || name.Contains("vendor") || name.Contains("tradepayable"))
                    return true;
                if (name.Contains("debtor") || name.Contains("customer") || name.Contains("tradereceivable"))
                    return false;
                cursor = g.ParentGroupId;
            }
            return null;
        }
    }
}
