namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Snapshot of the most recent reward-points backfill for a tenant.
/// </summary>
public sealed record RewardPointsBackfillProgress(
    RewardPointsBackfillStatus Status,
    bool IsEnabled,
    int Total,
    int Processed,
    int Accrued,
    int Skipped,
    DateTime StartedAtUtc,
    DateTime? CompletedAtUtc,
    string? ErrorMessage);

/// <summary>
/// Snapshot of the most recent per-tenant reward-points recalculation.
///
/// Shape intentionally mirrors <see cref="RewardPointsBackfillProgress"/>
/// so UI and logging sites can stay parallel.
/// </summary>
public sealed record RewardPointsRecalculationProgress(
    RewardPointsRecalculationStatus Status,
    int Total,
    int Processed,
    int Adjusted,
    int Unchanged,
    int Skipped,
    DateTime StartedAtUtc,
    DateTime? CompletedAtUtc,
    string? ErrorMessage);

/// <summary>Lifecycle state of a reward-points backfill run.</summary>
public enum RewardPointsBackfillStatus
{
    /// <summary>Never attempted for this tenant.</summary>
    Idle,

    /// <summary>Currently running.</summary>
    Running,

    /// <summary>Finished cleanly.</summary>
    Succeeded,

    /// <summary>Aborted with an error — inspect ErrorMessage.</summary>
    Failed,
}
