namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// Staleness, per branch: when that branch's own data was last applied here at
/// HQ.
/// DataAsOf is nullable, and that's load-bearing for the UI: null means no
/// apply has ever happened at HQ for that branch, which reads differently from
/// a branch that synced hours ago. Collapsing null to anything else would
/// erase that distinction.
/// </summary>
public sealed record OwnerBranchStatusDto(
    Guid BranchId,
    DateTimeOffset? DataAsOf);
