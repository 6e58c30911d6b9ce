namespace BranoRel.Application.Features.OrderPayments;

// ============================================================
// DTOs for the app-side order payment summary + recording flow,
// under Features/OrderPayments.
// ============================================================

/// <summary>One collection recorded against the order — a UPI, cash,
/// bank-transfer, DD or cheque rupee payment. Carries the Amount, Method,
/// Reference (a UTR / cheque number), when it was received, and the linked
/// receipt's id and number.</summary>
public record OrderPaymentDto(
    Guid Id,
    string Method,
    string ReconStatus,
    decimal Amount,
    string Reference,
    Guid? ReceiptVoucherId,
    string? ReceiptVoucherNumber,
    DateTimeOffset? ReceivedAtUtc,
    string RecordedBy,
    string? ReconNote);

/// <summary>The payment-relevant picture of one sales order — what the
/// app needs to decide whether to show a Pay button and what that button
/// should charge. PaymentStatus is one of FULLY_PAID | PARTIAL |
/// PENDING_CREDIT | PENDING.</summary>
public record OrderPaymentSummaryDto(
    Guid VoucherId,
    string? VoucherNumber,
    DateOnly VoucherDate,
    string PartyName,
    decimal Subtotal,
    decimal GstAmount,
    string? OfferTitle,
    decimal OfferDiscount,
    decimal PointsDiscount,
    decimal OrderValue,
    decimal PaidAmount,
    decimal AwaitingCreditAmount,
    decimal BalanceDue,
    string PaymentStatus,
    bool CanPay,
    string? CannotPayReason,
    string? CompanyName,
    string? UpiId,
    string? UpiPayeeName,
    bool GatewayConfigured,
    IReadOnlyList<OrderPaymentDto> Payments);

/// <summary>Request body for recording a UPI collection against an order.
/// Utr is the UPI transaction reference.</summary>
public record RecordUpiPaymentRequest(decimal Amount, string Utr);
