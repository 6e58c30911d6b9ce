/*
 * Queues one local change for sending from a branch, ordered by SequenceNumber, and tracks its
 * delivery. An event moves from Pending to InProgress, then to Acknowledged on success or Failed
 * on error, and becomes DeadLetter once RetryCount reaches the limit. ResetForRetry and Requeue
 * both return any unacknowledged event to Pending. Requeue also clears the retry count and the
 * error, so it can revive a dead-lettered event with a full retry budget.
 */
using BranoRel.Domain.Common;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.MultiBranch;

public class SyncOutboxEvent : BaseEntity, ICompanyScoped
{
    public Guid CompanyId          { get; private set; }
    public Guid BranchId           { get; private set; }
    public long  SequenceNumber    { get; private set; }
    public string EntityType       { get; private set; } = null!;
    public Guid EntityId           { get; private set; }
    public string Operation        { get; private set; } = null!;
    public string PayloadJson      { get; private set; } = null!;
    public string? ChecksumSha256  { get; private set; }

    public SyncEventStatus Status  { get; private set; }
    public int RetryCount          { get; private set; }
    public DateTimeOffset? LastAttemptAtUtc { get; private set; }
    public string? LastErrorMessage { get; private set; }
    public DateTimeOffset? AcknowledgedAtUtc { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; } = DateTimeOffset.UtcNow;

    private SyncOutboxEvent() { }

    public static SyncOutboxEvent Create(
        Guid companyId,
        Guid branchId,
        long sequenceNumber,
        string entityType,
        Guid entityId,
        string operation,
        string payloadJson,
        string? checksumSha256)
    {
        Guard.AgainstNullOrWhiteSpace(entityType, nameof(entityType));
        Guard.AgainstNullOrWhiteSpace(operation, nameof(operation));
        Guard.AgainstNullOrWhiteSpace(payloadJson, nameof(payloadJson));

        return new SyncOutboxEvent
        {
            Id             = Guid.NewGuid(),
            CompanyId      = companyId,
            BranchId       = branchId,
            SequenceNumber = sequenceNumber,
            EntityType     = entityType.Trim(),
            EntityId       = entityId,
            Operation      = operation.Trim(),
            PayloadJson    = payloadJson,
            ChecksumSha256 = checksumSha256,
            Status         = SyncEventStatus.Pending,
            RetryCount     = 0,
            CreatedAtUtc   = DateTimeOffset.UtcNow
        };
    }

    public void MarkInProgress()
    {
        Status = SyncEventStatus.InProgress;
        // RecordFailure stamps this time again, so after a failure it shows when the failure was
        // recorded.
        LastAttemptAtUtc = DateTimeOffset.UtcNow;
    }

    public void MarkAcknowledged(DateTimeOffset ackTimeUtc)
    {
        Status = SyncEventStatus.Acknowledged;
        AcknowledgedAtUtc = ackTimeUtc;
        // RetryCount and the last attempt time are kept.
        LastErrorMessage = null;
    }

    public void RecordFailure(string errorMessage, int maxRetries = 10)
    {
        RetryCount++;
        LastAttemptAtUtc = DateTimeOffset.UtcNow;
        LastErrorMessage = errorMessage;
        // With the default limit of 10, failures one to nine leave the event Failed and the tenth
        // gives DeadLetter; a limit of 1 dead-letters it on the first failure.
        Status = RetryCount >= maxRetries
            ? SyncEventStatus.DeadLetter
            : SyncEventStatus.Failed;
    }

    public void ResetForRetry()
    {
        // Keeps RetryCount, so a dead-lettered event reset this way returns to DeadLetter on its
        // very next failure.
        if (Status != SyncEventStatus.Acknowledged)
            Status = SyncEventStatus.Pending;
    }

    public void Requeue()
    {
        if (Status == SyncEventStatus.Acknowledged)
            return; // Never re-queue an acknowledged event
        Status = SyncEventStatus.Pending;
        RetryCount = 0;
        LastErrorMessage = null;
    }
}
