/*
 * Tracks one e-way bill filing for a company's voucher, starting in ReadyToFile with the request
 * JSON and generation time. Acknowledgement stores the bill number, date and optional validity
 * end, switches to Acknowledged and clears the last failure. A recorded failure keeps the status
 * as it is, and Cancel moves the record to Cancelled from any status.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Compliance;

public class EWayBillRecord : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public Guid VoucherId { get; private set; }
    public string RequestJson { get; private set; } = null!;
    public EWayBillRecordStatus Status { get; private set; }
    public string? EwbNumber { get; private set; }
    public DateOnly? EwbDate { get; private set; }
    public DateOnly? ValidUpto { get; private set; }
    public DateTimeOffset GeneratedAtUtc { get; private set; }
    public DateTimeOffset? AcknowledgedAtUtc { get; private set; }
    public DateTimeOffset? CancelledAtUtc { get; private set; }
    public string? CancelReason { get; private set; }
    public string? LastFailureReason { get; private set; }
    public DateTimeOffset? LastFailureAtUtc { get; private set; }

    private EWayBillRecord() { }

    public EWayBillRecord(Guid companyId, Guid voucherId, string requestJson)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        VoucherId = Guard.AgainstEmpty(voucherId, nameof(voucherId));
        RequestJson = Guard.AgainstNullOrWhiteSpace(requestJson, nameof(requestJson));
        GeneratedAtUtc = DateTimeOffset.UtcNow;
        Status = EWayBillRecordStatus.ReadyToFile;
    }

    public void MarkAcknowledged(string ewbNumber, DateOnly ewbDate, DateOnly? validUpto)
    {
        // The number is guarded first. A null validUpto leaves ValidUpto empty.
        EwbNumber = Guard.AgainstNullOrWhiteSpace(ewbNumber, nameof(ewbNumber));
        EwbDate = ewbDate;
        ValidUpto = validUpto;
        Status = EWayBillRecordStatus.Acknowledged;
        AcknowledgedAtUtc = DateTimeOffset.UtcNow;
        LastFailureReason = null;
        LastFailureAtUtc = null;
    }

    public void RecordGspFailure(string reason)
    {
        // Each failure overwrites the previous reason and time, so only the latest one is kept.
        LastFailureReason = Guard.AgainstNullOrWhiteSpace(reason, nameof(reason));
        LastFailureAtUtc = DateTimeOffset.UtcNow;
    }

    public void Cancel(string reason)
    {
        // There is no status check, so an acknowledged bill can be cancelled too.
        Status = EWayBillRecordStatus.Cancelled;
        CancelledAtUtc = DateTimeOffset.UtcNow;
        CancelReason = Guard.AgainstNullOrWhiteSpace(reason, nameof(reason));
    }
}
