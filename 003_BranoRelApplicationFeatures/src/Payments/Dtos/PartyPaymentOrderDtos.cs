namespace BranoRel.Application.Features.Payments.Dtos;

/// <summary>
/// AmountPaise carries the same payment as Amount in the smallest currency unit as a whole number,
/// so 12.50 becomes 1250.
/// </summary>
public record PartyPaymentOrderDto(
    Guid PaymentGatewayOrderId,
    string? GatewayOrderId,
    string KeyId,
    long AmountPaise,
    decimal Amount,
    string Currency,
    string CompanyName,
    string CustomerName,
    string CustomerEmail,
    string CustomerPhone);

/// <summary>
/// Verified reports the check result; the voucher fields are nullable because a receipt voucher may
/// not exist.
/// </summary>
public record PartyPaymentVerifyResultDto(
    bool Verified,
    Guid? ReceiptVoucherId,
    string? ReceiptVoucherNumber);

/// <summary>
/// Every field is nullable, so consumers must handle any value being absent.
/// </summary>
public record PaymentWebhookPayload(
    Guid? VoucherId,
    string? ReferenceNumber,
    string? GatewayPaymentId,
    string? Status,
    decimal? Amount);

/// <summary>
/// Signal returned to the UI polling loop. Triggered = true means there is a
/// freshly captured payment for the requested voucher and the UI should
/// auto-print the receipt ONCE (it is marked consumed server-side so subsequent
/// polls return Triggered = false).
/// </summary>
public record AutoPrintSignalDto(
    bool Triggered,
    string? GatewayPaymentId,
    DateTimeOffset? ReceivedAtUtc);
