/*
 * Holds e-way bill register data: a date range and its EWayBillRecordDto rows, each with voucher
 * details, status text and nullable bill, acknowledgement and cancellation fields.
 */
namespace BranoRel.Application.Features.Compliance.Dtos;

public record EWayBillRecordDto(
    Guid Id,
    Guid VoucherId,
    string VoucherNumber,
    DateOnly VoucherDate,
    string PartyName,
    decimal InvoiceValue,
    string Status,
    string? EwbNumber,
    DateOnly? EwbDate,
    DateOnly? ValidUpto,
    DateTimeOffset GeneratedAtUtc,
    DateTimeOffset? AcknowledgedAtUtc,
    DateTimeOffset? CancelledAtUtc,
    string? CancelReason,
    string? LastFailureReason);

public record EWayBillRegisterDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<EWayBillRecordDto> Records);
