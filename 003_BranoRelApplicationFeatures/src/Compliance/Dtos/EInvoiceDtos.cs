namespace BranoRel.Application.Features.Compliance.Dtos;

/// <summary>One row of the E-Invoice register.</summary>
/// <param name="Id">E-Invoice draft ID.</param>
/// <param name="VoucherId">The underlying sales voucher (Invoice GUID).</param>
/// <param name="VoucherNumber">Voucher number.</param>
/// <param name="VoucherDate">Voucher date.</param>
/// <param name="PartyName">Party (customer) name.</param>
/// <param name="InvoiceValue">Invoice total value.</param>
/// <param name="Status">Status of the e-invoice.</param>
/// <param name="GeneratedAtUtc">When the draft was captured.</param>
/// <param name="AcknowledgedAtUtc">When the IRP acknowledgement was stamped.</param>
/// <param name="CancelledAtUtc">When the IRN was cancelled.</param>
/// <param name="CancelReason">Cancellation reason.</param>
/// <param name="Irn">IRN issued by the IRP.</param>
/// <param name="IrnAckNo">IRP acknowledgement number.</param>
/// <param name="IrnAckDate">IRP acknowledgement date.</param>
/// <param name="LastFailureReason">Failure reason.</param>
public record EInvoiceRecordDto(
    Guid Id,
    Guid VoucherId,
    string VoucherNumber,
    DateOnly VoucherDate,
    string PartyName,
    decimal InvoiceValue,
    string Status,
    DateTimeOffset GeneratedAtUtc,
    DateTimeOffset? AcknowledgedAtUtc,
    DateTimeOffset? CancelledAtUtc,
    string? CancelReason,
    string? Irn,
    string? IrnAckNo,
    DateOnly? IrnAckDate,
    string? LastFailureReason);

/// <summary>The E-Invoice register: the tax document drafts captured for sales invoices.</summary>
/// <param name="FromDate">Start date (date-range filter).</param>
/// <param name="ToDate">End date (date-range filter).</param>
/// <param name="Records">The matching e-invoice drafts.</param>
public record EInvoiceRegisterDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<EInvoiceRecordDto> Records);
