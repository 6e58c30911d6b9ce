/*
 * Supplies the pieces that let the Tally voucher import match and compare vouchers. DebitTotal
 * sums a voucher's debit lines and rounds to two places away from zero, so debits of 10.005 and 5
 * give 15.01, and an empty voucher gives 0. IdentityKey trims and upper-cases the number so "
 * jv-12 " and "JV-12" match for the same type and date, and it gives null for a blank number. Two
 * private records carry the vouchers being altered or added.
 */
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;

namespace BranoRel.Application.Features.TallyImport.Commands;

public partial class ImportTallyVouchersCommandHandler : IRequestHandler<ImportTallyVouchersCommand, TallyVouchersImportResultDto>
{
    /// <summary>
    /// The canonical Tally amount of a parsed voucher — sum of its Dr ledgers.
    /// </summary>
    internal static decimal DebitTotal(Voucher ev)
        => ev.Lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount) is var s
           ? Math.Round(s, 2, MidpointRounding.AwayFromZero) : 0m;

    /// <summary>
    /// Canonical business identity for idempotency. Returns null when the number
    /// is blank.
    /// </summary>
    internal static (Guid TypeId, string Number, DateOnly Date)? IdentityKey(Guid typeId, string number, DateOnly date)
        => string.IsNullOrWhiteSpace(number) ? null : (typeId, number.Trim().ToUpperInvariant(), date);

    /// <summary>
    /// Holds new content for an existing voucher, with its old, new and Tally debit totals side by
    /// side; the type and number fields default to null.
    /// </summary>
    private sealed record TallyAlteration(
        Guid VoucherId, ParsedTallyVoucher Source, DateOnly Date, string Narration, string? Reference,
        Guid? PartyLedgerId, List<VoucherLineInput> Lines, List<VoucherItemLineInput> ItemLines,
        bool Post, decimal OldDebit, decimal NewDebit, decimal TallyDebit,
        Guid? NewTypeId = null, string? NewNumber = null, string? OldTypeName = null, string? NewTypeName = null, string? OldNumber = null);

    /// <summary>
    /// Pairs a built voucher with its parsed Tally source, a Guid key, type, number, amount and
    /// debit in the ERP.
    /// </summary>
    private sealed record PendingVoucher(Voucher Voucher, ParsedTallyVoucher Source,
        Guid Key, Guid TypeId, string Number, decimal Amount, decimal DebitInErp);
}
