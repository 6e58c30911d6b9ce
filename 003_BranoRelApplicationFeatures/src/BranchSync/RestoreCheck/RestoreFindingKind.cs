using BranoRel.Application.Features.BranchSync.Services;

namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>
/// The comparison's fixed vocabulary — static constants rather than an enum,
/// since these Kind strings travel to clients as plain text.
/// </summary>
public static class RestoreFindingKind
{
    /// <summary>
    /// These strings travel to clients as plain text, so changing a value changes what clients see
    /// and match on.
    /// </summary>
    public const string MissingHere = "Missing here";
    public const string OlderHere = "Older version here";
    public const string DeletedLater = "Deleted after backup";
    /// <summary>
    /// A legitimate outcome of normal sync, named so it reads as "a conflict
    /// had to be resolved", never as damage.
    /// </summary>
    public const string ChangedBoth = "Changed at both ends";
    /// <summary>
    /// Not at HQ and HQ copy older describe the HQ side of the comparison, while the earlier kinds
    /// describe this side.
    /// </summary>
    public const string NotAtHq = "Not at HQ";
    public const string HqCopyOlder = "HQ copy older";
}
