/*
 * Declares the read models for credit references: each one carries its amounts, a redeemable flag,
 * the source invoice number, optional phone and problem text, and the vouchers recorded against
 * it.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.Returns;

/// <summary>
/// One entry of CreditReferenceDto.Usages, giving a voucher's identity, date, type name and amount.
/// </summary>
public sealed record CreditReferenceUsageDto(Guid VoucherId, string VoucherNumber, DateOnly VoucherDate, string VoucherTypeName, decimal Amount);

public sealed record CreditReferenceDto(
    Guid VoucherId,
    CreditReferenceKind Kind,
    string Number,
    DateOnly Date,
    string CustomerName,
    Guid? PartyLedgerId,
    Guid LedgerId,
    decimal Amount,
    decimal Used,
    decimal Available,
    bool IsRedeemable,
    string SourceInvoiceNumber,
    IReadOnlyList<CreditReferenceUsageDto> Usages,
    string? CustomerPhone = null,
    string? Problem = null);
