/*
 * Tracks one e-invoice filing for a company's voucher: the request JSON, a status and the latest
 * failure. A record starts as ReadyToFile unless it is created already acknowledged. Regenerate
 * replaces the request only while the status is still ReadyToFile. MarkAcknowledgedViaGsp stores
 * the signed invoice and QR code, clears any failure, then marks the record acknowledged.
 * RecordGspFailure leaves the status unchanged, so regeneration still applies after a failure.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Compliance;

public class EInvoiceRecord : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public Guid VoucherId { get; private set; }
    public string RequestJson { get; private set; } = null!;
    public EInvoiceRecordStatus Status { get; private set; }
    public DateTimeOffset GeneratedAtUtc { get; private set; }
    public DateTimeOffset? AcknowledgedAtUtc { get; private set; }
    public DateTimeOffset? CancelledAtUtc { get; private set; }
    public string? CancelReason { get; private set; }
    public string? SignedInvoice { get; private set; }
    public string? SignedQrCode { get; private set; }
    public string? LastFailureReason { get; private set; }
    public DateTimeOffset? LastFailureAtUtc { get; private set; }

    private EInvoiceRecord() { }

    public EInvoiceRecord(Guid companyId, Guid voucherId, string requestJson, bool alreadyAcknowledged = false)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        VoucherId = Guard.AgainstEmpty(voucherId, nameof(voucherId));
        RequestJson = Guard.AgainstNullOrWhiteSpace(requestJson, nameof(requestJson));
        GeneratedAtUtc = DateTimeOffset.UtcNow;
        if (alreadyAcknowledged)
        {
            Status = EInvoiceRecordStatus.Acknowledged;
            // When a record is created already acknowledged, the acknowledgement time equals the
            // generation time exactly.
            AcknowledgedAtUtc = GeneratedAtUtc;
        }
        else
        {
            Status = EInvoiceRecordStatus.ReadyToFile;
        }
    }

    public void Regenerate(string requestJson)
    {
        // Silently ignored once the record is acknowledged or cancelled, so the stored request
        // JSON stays fixed after filing.
        if (Status != EInvoiceRecordStatus.ReadyToFile) return;
        RequestJson = Guard.AgainstNullOrWhiteSpace(requestJson, nameof(requestJson));
        GeneratedAtUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Sets only the status and time, whether it is called directly or through
    /// MarkAcknowledgedViaGsp.
    /// </summary>
    public void MarkAcknowledged()
    {
        Status = EInvoiceRecordStatus.Acknowledged;
        AcknowledgedAtUtc = DateTimeOffset.UtcNow;
    }

    public void MarkAcknowledgedViaGsp(string signedInvoice, string signedQrCode)
    {
        SignedInvoice = Guard.AgainstNullOrWhiteSpace(signedInvoice, nameof(signedInvoice));
        SignedQrCode = Guard.AgainstNullOrWhiteSpace(signedQrCode, nameof(signedQrCode));
        LastFailureReason = null;
        LastFailureAtUtc = null;
        MarkAcknowledged();
    }

    public void RecordGspFailure(string reason)
    {
        LastFailureReason = Guard.AgainstNullOrWhiteSpace(reason, nameof(reason));
        LastFailureAtUtc = DateTimeOffset.UtcNow;
    }

    public void Cancel(string reason)
    {
        // There is no status check, so Cancel also applies to an acknowledged record.
        Status = EInvoiceRecordStatus.Cancelled;
        CancelledAtUtc = DateTimeOffset.UtcNow;
        CancelReason = Guard.AgainstNullOrWhiteSpace(reason, nameof(reason));
    }
}
