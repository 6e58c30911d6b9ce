using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Returns;

/// <summary>
/// Guards vouchers that carry a credit reference (a sales return or an
/// exchange) against edits and cancels that would undo what other bills have
/// already used of them.
/// </summary>
public static class CreditReferenceLock
{
    /// <summary>
    /// Refuses the given action on a voucher whose credit reference has already
    /// been used on other vouchers.
    /// </summary>
    public static async Task EnsureNotSpentAsync(
        IApplicationDbContext db,
        Guid companyId,
        Guid voucherId,
        string action,
        CancellationToken ct)
    {
        // The cheap existence check skips the full reference read for ordinary vouchers that carry
        // no credit reference.
        if (!await db.CreditNoteReferences.AsNoTracking()
                .AnyAsync(r => r.VoucherId == voucherId, ct))
        {
            return;
        }

        var reference = (await CreditReferenceReader.ReadAsync(
            db, companyId, [voucherId], ct)).FirstOrDefault();

        // A reference with no usages can be cancelled or edited freely.
        if (reference is null || reference.Usages.Count == 0)
        {
            return;
        }

        // Every voucher that used the reference is listed, so the user knows which bills to cancel
        // or change first.
        throw new ConflictException(
            $"{Describe(reference.Kind)} {reference.Number} was used on {string.Join(", ", reference.Usages.Select(u => u.VoucherNumber))} " +
            $"- it cannot be {action}. Cancel or change those bills first.");
    }

    /// <summary>
    /// Refuses an edit that leaves the debit on a redeemable reference's ledger
    /// below the amount already used of it.
    /// </summary>
    public static async Task EnsureEditKeepsSpentAsync(
        IApplicationDbContext db,
        Guid companyId,
        Guid voucherId,
        string voucherNumber,
        IReadOnlyCollection<VoucherLineInput> lines,
        CancellationToken ct)
    {
        if (!await db.CreditNoteReferences.AsNoTracking()
                .AnyAsync(r => r.VoucherId == voucherId, ct))
        {
            return;
        }

        var reference = (await CreditReferenceReader.ReadAsync(
            db, companyId, [voucherId], ct)).FirstOrDefault();

        // A non-redeemable reference is never held to its used amount, so any edit passes.
        if (reference is null || !reference.IsRedeemable || reference.Usages.Count == 0)
        {
            return;
        }

        // Only debit lines on the reference's own ledger count toward the kept amount; debits on
        // other ledgers cannot cover what was used.
        var gross = reference.Used;

        var amountKept = lines
            .Where(l => l.LedgerId == reference.LedgerId && l.Side == BalanceType.Debit)
            .Sum(l => l.Amount);

        // The half-paisa margin absorbs rounding in the summed line amounts, so a kept debit of
        // 99.996 against 100.00 used still passes.
        if (amountKept + 0.005m < gross)
        {
            throw new ConflictException(
                $"{Describe(reference.Kind)} {reference.Number}: ₹{gross:N2} of it was already used on " +
                $"{string.Join(", ", reference.Usages.Select(u => u.VoucherNumber))} - it cannot be made less than that.");
        }
    }

    /// <summary>
    /// For a redeemable reference, points the bill allocation of each debit line
    /// on the reference's ledger at the voucher itself.
    /// </summary>
    public static async Task<List<VoucherLineInput>> KeepRaisedReferenceAsync(
        IApplicationDbContext db,
        Guid voucherId,
        List<VoucherLineInput> lines,
        CancellationToken ct)
    {
        var reference = await db.CreditNoteReferences.AsNoTracking()
            .Where(r => r.VoucherId == voucherId)
            .Select(r => new { r.LedgerId, r.IsRedeemable })
            .FirstOrDefaultAsync(ct);

        // Vouchers with no reference, or a non-redeemable one, come back unchanged.
        if (reference is null || !reference.IsRedeemable)
        {
            return lines;
        }

        // Each matching debit line gets exactly one allocation of its full amount, replacing
        // whatever allocations it carried, so a raised credit stays booked against this voucher
        // rather than against bills it was earlier spread over.
        return lines
            .Select(l => l.LedgerId == reference.LedgerId && l.Side == BalanceType.Debit
                ? l with
                {
                    BillAllocations =
                    [
                        new BillAllocationInput(
                            BillRefType.AgainstReference, "@VOUCHER", l.Amount, null)
                    ]
                }
                : l)
            .ToList();
    }

    private static string Describe(CreditReferenceKind kind) =>
        kind == CreditReferenceKind.Exchange ? "Exchange" : "Sales return";
}
