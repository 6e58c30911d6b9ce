using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.OrderPayments;

/// <summary>
/// Records an online collection against a sale order: a Receipt voucher
/// posted (and auto-allocated to the order's bill) by <see cref="CreateVoucherCommand"/>.
/// The body only carries the confirmed amount.
/// </summary>
public record CreateGatewayPaymentRequest(decimal Amount);

public record LoadedOrderPayment(
    OrderPaymentSummaryDto Summary, Guid? PartyLedgerId, Guid CompanyId);

public static class OrderPaymentPosting
{
    /// <summary>Clearing ledger for one-click gateway money.</summary>
    public const string UpiCollectionsLedgerName = "UPI Collections";
    private const string BankAccountsGroupName = "Bank Accounts";

    /// <summary>
    /// The "UPI Collections" clearing (asset) ledger — created once, on demand,
    /// under the company's "Bank Accounts" group (or the first bank group, else
    /// a fresh "Bank Accounts" group). Name match is case-insensitive.
    /// </summary>
    public static async Task<Guid> EnsureUpiCollectionsLedgerAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // Both sides are lowercased inside the query, so a ledger named "upi collections" or "UPI
        // COLLECTIONS" is reused instead of duplicated.
        var lowered = UpiCollectionsLedgerName.ToLower();
        var existing = await db.Ledgers
            .Where(l => l.CompanyId == companyId && l.Name.ToLower() == lowered)
            .Select(l => (Guid?)l.Id)
            .FirstOrDefaultAsync(ct);
        if (existing is not null) return existing.Value;

        // An exact "Bank Accounts" match sorts ahead of any asset group whose name merely contains
        // "bank", so the preferred group wins when both exist.
        var group = await db.AccountGroups
            .Where(g => g.CompanyId == companyId
                        && (g.Name == BankAccountsGroupName
                            || (g.Nature == GroupNature.Assets
                                && g.Name.ToLower().Contains("bank"))))
            .OrderBy(g => g.Name == BankAccountsGroupName ? 0 : 1)
            .FirstOrDefaultAsync(ct);
        // The group is saved first so the new ledger gets a real parent id; if the ledger save
        // then fails, the group stays and is reused on the next call.
        if (group is null)
        {
            group = new AccountGroup(
                companyId, BankAccountsGroupName, GroupNature.Assets,
                BalanceType.Debit, null, true, false);
            db.AccountGroups.Add(group);
            await db.SaveChangesAsync(ct);
        }

        // The clearing ledger starts at a zero debit opening balance, so only receipts posted to
        // it move its balance.
        var ledger = new Ledger(
            companyId, UpiCollectionsLedgerName, group.Id,
            0m, BalanceType.Debit);
        db.Ledgers.Add(ledger);
        await db.SaveChangesAsync(ct);
        return ledger.Id;
    }

    /// <summary>
    /// Posts a Receipt voucher Debit(clearing) / Credit(party); the server
    /// auto-allocates the full amount to pending bills against the sale order.
    /// </summary>
    public static async Task<(Guid VoucherId, string VoucherNumber)> PostReceiptAsync(
        IApplicationDbContext db, ISender sender, Guid companyId,
        Guid partyLedgerId, Guid clearingLedgerId, decimal amount,
        DateOnly date, string narration, string? reference,
        Guid idempotencyKey, CancellationToken ct)
    {
        // Default types sort first, then the oldest, so the same Receipt type is picked on every
        // call while the company's types are unchanged; a company with none fails before anything
        // is posted.
        var receiptType = await db.VoucherTypes.AsNoTracking()
            .Where(vt => vt.CompanyId == companyId && vt.Category == VoucherCategory.Receipt)
            .OrderByDescending(vt => vt.IsDefault)
            .ThenBy(vt => vt.CreatedAtUtc)
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("VoucherType", "Receipt");

        // Both lines carry the same amount, so the voucher balances: for 250.00, the clearing
        // ledger is debited 250.00 and the party credited 250.00.
        var lines = new List<VoucherLineInput>
        {
            new(clearingLedgerId, BalanceType.Debit, amount, narration),
            new(partyLedgerId, BalanceType.Credit, amount, narration)
        };

        // The narration is sent as the reference number, and the caller's idempotency key travels
        // with the command.
        var voucher = await sender.Send(new CreateVoucherCommand(
            CompanyId: companyId,
            VoucherTypeId: receiptType.Id,
            VoucherDate: date,
            ReferenceNumber: narration,
            Narration: reference,
            ManualVoucherNumber: null,
            Lines: lines,
            AutoAllocateBills: true,
            IdempotencyKey: idempotencyKey), ct);
        return (voucher.Id, voucher.VoucherNumber);
    }

    /// <summary>
    /// Keeps only letters and digits (uppercased) — canonical form for
    /// cross-checking a payment app's payee reference against the record's.
    /// </summary>
    public static string NormaliseReference(string reference)
        => new string((reference ?? string.Empty).Where(char.IsLetterOrDigit).ToArray())
            .ToUpperInvariant();
}
