/*
 * Holds one quotation as a flat list row, with party, item count, total, markup, and a status held
 * as plain text.
 */
using MediatR;

namespace BranoRel.Application.Features.Vouchers.Quotations;

public record QuotationListItemDto(
    Guid VoucherId,
    string VoucherNumber,
    DateOnly VoucherDate,
    Guid? PartyLedgerId,
    string? PartyName,
    string? DocumentTitle,
    DateOnly? ValidUntil,
    int ItemCount,
    decimal TotalAmount,
    decimal MarkupPercent,
    string Status,
    Guid? ConvertedToInvoiceVoucherId);
