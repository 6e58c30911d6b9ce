namespace BranoRel.Application.Features.BranchSync.Services;

/// <summary>An expected apply failure whose message tells the operator what to fix.</summary>
public sealed class SyncApplyException : Exception
{
    /// <summary>
    /// Thrown for failures the operator fixes by creating or correcting a master at HQ.
    /// </summary>
    public SyncApplyException(string message)
        : base(message)
    {
    }
}
