namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Lifecycle state of a reward-points recalculation run. Kept separate
/// from the backfill enum so the two lifecycles can diverge.
/// </summary>
public enum RewardPointsRecalculationStatus
{
    /// <summary>Never attempted for this tenant.</summary>
    Idle,

    /// <summary>Currently running.</summary>
    Running,

    /// <summary>Finished cleanly. <see cref="RewardPointsRecalculationProgress.Adjusted"/>
    /// carries the count of adjusted customers.</summary>
    Succeeded,

    /// <summary>Aborted with an error — inspect ErrorMessage.</summary>
    Failed,
}
