/*
 * Bundles a quotation voucher's header, print settings, line snapshots and summary; record
 * equality compares the two lists by reference, not by contents.
 */
using BranoRel.Domain.Enums;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.Quotations;

/// <summary>
/// Subject and Greeting are optional trailing parameters that default to null, so callers may omit
/// them.
/// </summary>
public record QuotationDetailsDto(
    Guid VoucherId,
    string VoucherNumber,
    DateOnly VoucherDate,
    VoucherStatus Status,
    Guid? ConvertedToInvoiceVoucherId,
    decimal GlobalMarginPercent,
    DateOnly? ValidUntil,
    string DocumentTitle,
    string PrintMode,
    string? TermsAndConditions,
    string? BankDetails,
    IReadOnlyList<string> HiddenColumns,
    IReadOnlyList<QuotationLineSnapshot> Lines,
    QuotationSummary Summary,
    bool IsInSync,
    string? Subject = null,
    string? Greeting = null);
