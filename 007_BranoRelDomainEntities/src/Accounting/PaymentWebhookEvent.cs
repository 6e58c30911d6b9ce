/*
 * Stores one notification for a company together with its optional voucher, reference number,
 * gateway payment id, status text and raw payload. ConsumedAtUtc stays null until MarkConsumed
 * stamps it with the current UTC time. Calling MarkConsumed again overwrites the stamp with the
 * later time.
 */
using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// A raw inbound payment notification (a webhook or a callback), kept until it is consumed.
/// </summary>
public class PaymentWebhookEvent : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }

    public Guid? VoucherId { get; private set; }

    public string? ReferenceNumber { get; private set; }

    /// <summary>The gateway's own id for the payment.</summary>
    public string? GatewayPaymentId { get; private set; }

    public string Status { get; private set; } = "Received";

    public string? RawPayload { get; private set; }

    public DateTimeOffset? ConsumedAtUtc { get; private set; }

    private PaymentWebhookEvent() { }

    public PaymentWebhookEvent(Guid companyId, Guid? voucherId, string? referenceNumber,
        string? gatewayPaymentId, string status, string? rawPayload)
    {
        CompanyId = BranoRel.Shared.Guards.Guard.AgainstEmpty(companyId, nameof(companyId));
        VoucherId = voucherId;
        ReferenceNumber = referenceNumber;
        GatewayPaymentId = gatewayPaymentId;
        // A blank status falls back to "Received", the same value as the property's default.
        Status = string.IsNullOrWhiteSpace(status) ? "Received" : status;
        RawPayload = rawPayload;
    }

    public void MarkConsumed() => ConsumedAtUtc = DateTimeOffset.UtcNow;
}
