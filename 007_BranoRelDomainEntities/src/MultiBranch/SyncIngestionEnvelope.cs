/*
 * Records one change event received from a branch, keyed by that branch's event ID and a server
 * sequence, and tracks whether it was applied. Status is a plain string: Create defaults it to
 * 'Committed', and the Mark methods set 'Applied', 'Failed' or 'Superseded' without checking the
 * previous value. ApplyAttempts counts successes and failures alike, so two failures followed by a
 * success leave it at 3.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.MultiBranch;

public class SyncIngestionEnvelope : BaseEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public Guid SourceBranchId { get; private set; }
    public Guid SourceEventId { get; private set; }
    public long ServerSequence { get; private set; }
    public string EntityType { get; private set; } = null!;
    public Guid EntityId { get; private set; }
    public string Operation { get; private set; } = null!;
    public string PayloadJson { get; private set; } = null!;
    /// <summary>
    /// This default covers instances built by the private constructor; Create sets it again from
    /// its own clock reading.
    /// </summary>
    public DateTimeOffset IngestedAtUtc { get; private set; } = DateTimeOffset.UtcNow;
    public string Status { get; private set; } = "Committed";
    public DateTimeOffset? AppliedAtUtc { get; private set; }
    public int ApplyAttempts { get; private set; }
    public string? ErrorMessage { get; private set; }

    private SyncIngestionEnvelope() { }

    public static SyncIngestionEnvelope Create(
        Guid companyId,
        Guid sourceBranchId,
        Guid sourceEventId,
        long serverSequence,
        string entityType,
        Guid entityId,
        string operation,
        string payloadJson,
        string status = "Committed",
        string? errorMessage = null)
    {
        Guard.AgainstNullOrWhiteSpace(entityType, nameof(entityType));
        Guard.AgainstNullOrWhiteSpace(operation, nameof(operation));
        Guard.AgainstNullOrWhiteSpace(payloadJson, nameof(payloadJson));

        return new SyncIngestionEnvelope
        {
            Id = Guid.NewGuid(),
            CompanyId = companyId,
            SourceBranchId = sourceBranchId,
            SourceEventId = sourceEventId,
            ServerSequence = serverSequence,
            EntityType = entityType.Trim(),
            EntityId = entityId,
            Operation = operation.Trim(),
            PayloadJson = payloadJson,
            IngestedAtUtc = DateTimeOffset.UtcNow,
            Status = status,
            ErrorMessage = errorMessage
        };
    }

    public void MarkApplied(DateTimeOffset nowUtc)
    {
        Status = "Applied";
        AppliedAtUtc = nowUtc;
        ApplyAttempts++;
        ErrorMessage = null;
    }

    public void MarkFailed(string errorMessage)
    {
        Status = "Failed";
        ApplyAttempts++;
        // Keeps at most the first 1,900 characters: a 2,500-character message is cut to 1,900, and
        // shorter ones stay whole.
        ErrorMessage = errorMessage.Length > 1900 ? errorMessage[..1900] : errorMessage;
    }

    public void MarkSuperseded()
    {
        // Counts no attempt and leaves AppliedAtUtc as it was.
        Status = "Superseded";
        ErrorMessage = null;
    }
}
