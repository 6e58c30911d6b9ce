using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.MultiBranch;

/// <summary>
/// One authorisation for one recovery run against one branch, raised by a person
/// at HQ and consumed by the branch's own next sync run.
///
/// Created with a time-boxed validity window; HQ <c>Cancel()</c>s one that's still
/// open when a newer decision supersedes it.
/// </summary>
public class BranchRecoveryAuthorization : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public Guid BranchId { get; private set; }

    /// <summary>HQ user's own stated reason, freeform (capped at 500 characters).</summary>
    public string Reason { get; private set; } = null!;

    /// <summary>The HQ user who created this.</summary>
    public Guid AuthorizedByUserId { get; private set; }
    public string AuthorizedByName { get; private set; } = null!;
    public DateTimeOffset AuthorizedAtUtc { get; private set; }

    /// <summary>Hard validity window. Past this, the authorisation is no longer open
    /// (Status itself never transitions to "Expired").</summary>
    public DateTimeOffset ExpiresAtUtc { get; private set; }

    /// <summary>Set when the branch first picks this up: the credential and device
    /// that started the run.</summary>
    public Guid? StartedByCredentialId { get; private set; }
    public string? StartedOnDevice { get; private set; }
    public DateTimeOffset? StartedAtUtc { get; private set; }

    /// <summary>One of "Authorized" (nothing's picked it up yet), "InProgress"
    /// (a branch run started it), "Completed" (a run finished successfully),
    /// "Failed" (a run finished with an error), "Cancelled" (HQ cancelled it).
    /// Never "Expired" — that's inferred from <see cref="ExpiresAtUtc"/> on read.</summary>
    public string Status { get; private set; } = "Authorized";

    public DateTimeOffset? FinishedAtUtc { get; private set; }
    public int? RecoveredVouchers { get; private set; }
    public int? NotRecoveredVouchers { get; private set; }
    public string? ResultSummary { get; private set; }

    private BranchRecoveryAuthorization()
    {
    }

    public static BranchRecoveryAuthorization Create(
        Guid companyId,
        Guid branchId,
        string reason,
        Guid userId,
        string userName,
        DateTimeOffset nowUtc,
        TimeSpan validFor)
    {
        Guard.AgainstNullOrWhiteSpace(reason, nameof(reason));
        var trimmedReason = reason.Trim();
        if (trimmedReason.Length > 500)
        {
            // The reason is cut to 500 characters after trimming, so the stored value can end
            // halfway through a word.
            trimmedReason = trimmedReason[..500];
        }

        return new BranchRecoveryAuthorization
        {
            CompanyId = companyId,
            BranchId = branchId,
            Reason = trimmedReason,
            AuthorizedByUserId = userId,
            AuthorizedByName = string.IsNullOrWhiteSpace(userName) ? "HQ user" : userName.Trim(),
            AuthorizedAtUtc = nowUtc,
            ExpiresAtUtc = nowUtc.Add(validFor),
        };
    }

    /// <summary>Whether a branch run could still start/complete it at all — still
    /// authorized or in progress, and inside its validity window.</summary>
    public bool IsOpen(DateTimeOffset nowUtc)
        => Status is "Authorized" or "InProgress" && nowUtc < ExpiresAtUtc;

    /// <summary>The branch side's own forward transition — idempotent for a re-fetch
    /// by the same credential; another credential can't take over a started run.</summary>
    public void Start(Guid credentialId, string device, DateTimeOffset nowUtc)
    {
        // The check is on expiry and status, so an expired authorisation cannot be started even if
        // Status still says "Authorized".
        if (!IsOpen(nowUtc))
        {
            throw new InvalidOperationException("This recovery authorisation is no longer open.");
        }

        // A repeat Start from the credential that started the run returns early, so the original
        // device and start time are kept.
        if (Status == "InProgress" && StartedByCredentialId == credentialId)
        {
            return;
        }

        if (Status == "InProgress")
        {
            throw new InvalidOperationException("Recovery was already started from another device.");
        }

        Status = "InProgress";
        StartedByCredentialId = credentialId;
        StartedOnDevice = device;
        StartedAtUtc = nowUtc;
    }

    /// <summary>Records the branch's result; only valid while still authorized or in
    /// progress.</summary>
    public void Finish(bool success, int recovered, int notRecovered, string? summary, DateTimeOffset nowUtc)
    {
        // Unlike Start, this does not check expiry, so a run that started in time can still report
        // after ExpiresAtUtc.
        if (Status is not ("Authorized" or "InProgress"))
        {
            throw new InvalidOperationException($"This recovery is already {Status}.");
        }

        // The result is final: a second Finish throws because the status is no longer Authorized
        // or InProgress.
        Status = success ? "Completed" : "Failed";
        // Negative counts are stored as 0, so readers never see a count below zero.
        RecoveredVouchers = Math.Max(0, recovered);
        NotRecoveredVouchers = Math.Max(0, notRecovered);
        // The summary is not trimmed, and a 4000-character or shorter value, or null, is stored as
        // given.
        ResultSummary = summary is { Length: > 4000 } trimmed ? trimmed[..4000] : summary;
        FinishedAtUtc = nowUtc;
    }

    /// <summary>HQ's own undo. No-op once it's already completed/failed/cancelled —
    /// never overwrites a real result a branch already sent.</summary>
    public void Cancel(DateTimeOffset nowUtc)
    {
        // Cancelling twice is a no-op, and a cancelled authorisation keeps its first
        // FinishedAtUtc.
        if (Status is "Completed" or "Failed" or "Cancelled")
        {
            return;
        }

        Status = "Cancelled";
        FinishedAtUtc = nowUtc;
    }
}
