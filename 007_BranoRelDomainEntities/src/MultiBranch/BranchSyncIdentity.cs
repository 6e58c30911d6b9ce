using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.MultiBranch;

/// <summary>
/// The branch's own local record of which HQ it was enrolled with, so a branch can
/// say *which* HQ a database belongs to.
/// </summary>
public class BranchSyncIdentity : BaseEntity, ICompanyScoped
{
    /// <summary>The branch's own tenant.</summary>
    public Guid CompanyId { get; private set; }

    // ── The HQ that issued the key ────────────────────────────────────────
    //
    // These are descriptive, not identifiers: HQ assigns its own company and
    // branch ids, so a branch cannot invent them.

    /// <summary>The branch id HQ assigned.</summary>
    public Guid BranchId { get; private set; }

    /// <summary>The branch code HQ assigned at the time of enrollment.</summary>
    public string BranchCode { get; private set; } = null!;

    public string BranchName { get; private set; } = null!;

    /// <summary>HQ's own company id, so two HQs can never be confused for each other.</summary>
    public Guid HqCompanyId { get; private set; }

    /// <summary>Where this branch syncs with HQ (no trailing slash).</summary>
    public string HqBaseUrl { get; private set; } = null!;

    /// <summary>The device-key credential row on HQ.</summary>
    public Guid CredentialId { get; private set; }

    public DateTimeOffset EnrolledAtUtc { get; private set; }
    public bool IsActive { get; private set; } = true;
    public DateTimeOffset? DisabledAtUtc { get; private set; }

    /// <summary>
    /// Optional prefix a branch's own vouchers are numbered with, as assigned by HQ
    /// (normalized through <see cref="BranchNumberSeries.Normalize"/>).
    /// </summary>
    public string? NumberPrefix { get; private set; }

    /// <summary>Optional suffix HQ assigned to follow each branch voucher number.</summary>
    public string? NumberSuffix { get; private set; }

    /// <summary>
    /// The prefix/suffix pair this database's own voucher types were last ACTUALLY
    /// stamped with — local bookkeeping, distinct from the desired value
    /// <see cref="NumberPrefix"/>/<see cref="NumberSuffix"/>, so the next apply can undo
    /// exactly what it did before.
    /// </summary>
    public string? AppliedNumberPrefix { get; private set; }
    public string? AppliedNumberSuffix { get; private set; }

    /// <summary>Whether HQ has assigned this branch its own number series.</summary>
    public bool HasNumberSeries => NumberPrefix is not null || NumberSuffix is not null;

    /// <summary>Stores HQ's own assigned prefix/suffix (each normalized through
    /// <see cref="BranchNumberSeries.Normalize"/>). Returns <c>True</c> when the stored
    /// pair differs from the pair last applied.</summary>
    public bool SetNumberSeries(string? prefix, string? suffix)
    {
        NumberPrefix = BranchNumberSeries.Normalize(prefix);
        NumberSuffix = BranchNumberSeries.Normalize(suffix);
        // The comparison is ordinal; both pairs went through Normalize, so a change only in case
        // or spacing does not count as a change.
        return !string.Equals(NumberPrefix, AppliedNumberPrefix, StringComparison.Ordinal)
            || !string.Equals(NumberSuffix, AppliedNumberSuffix, StringComparison.Ordinal);
    }

    /// <summary>
    /// The branch's policy as JSON, stored only when it differs from the current one.
    /// </summary>
    public string? PolicyJson { get; private set; }

    /// <summary>Returns <c>True</c> only when the value actually changed.</summary>
    public bool SetPolicy(string? policyJson)
    {
        // Only blank text is mapped to null; different whitespace or key order in the JSON still
        // counts as a change.
        var normalized = string.IsNullOrWhiteSpace(policyJson) ? null : policyJson;
        if (string.Equals(normalized, PolicyJson, StringComparison.Ordinal))
        {
            return false;
        }

        PolicyJson = normalized;
        return true;
    }

    /// <summary>Records that the desired <see cref="NumberPrefix"/>/<see cref="NumberSuffix"/>
    /// are what this database now carries.</summary>
    public void MarkNumberSeriesApplied()
    {
        // Call this only after the voucher types have really been stamped; ApplyToType relies on
        // the applied pair to strip what was there before.
        AppliedNumberPrefix = NumberPrefix;
        AppliedNumberSuffix = NumberSuffix;
    }

    /// <summary>
    /// An HQ-driven integrity hold placed on THIS branch only, until it is released
    /// (<see cref="ReleaseHold"/>).
    /// </summary>
    public bool IntegrityHold { get; private set; }
    public string? IntegrityHoldReason { get; private set; }
    public DateTimeOffset? IntegrityHoldSinceUtc { get; private set; }

    /// <summary>
    /// The database stamp recorded at the last verification.
    /// </summary>
    public string? VerifiedDatabaseStamp { get; private set; }
    public DateTimeOffset? IntegrityVerifiedAtUtc { get; private set; }

    /// <summary>The HQ audit-ledger watermark observed at the last verification.</summary>
    public Guid? VerifiedHqEventId { get; private set; }

    private BranchSyncIdentity()
    {
    }

    public static BranchSyncIdentity Create(Guid companyId, Guid branchId, string branchCode, string branchName, Guid hqCompanyId, string hqBaseUrl, Guid credentialId)
    {
        return new BranchSyncIdentity
        {
            Id = Guid.NewGuid(),
            CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId)),
            BranchId = Guard.AgainstEmpty(branchId, nameof(branchId)),
            BranchCode = Guard.AgainstNullOrWhiteSpace(branchCode, nameof(branchCode)).Trim().ToUpperInvariant(),
            BranchName = Guard.AgainstNullOrWhiteSpace(branchName, nameof(branchName)).Trim(),
            HqCompanyId = Guard.AgainstEmpty(hqCompanyId, nameof(hqCompanyId)),
            HqBaseUrl = Guard.AgainstNullOrWhiteSpace(hqBaseUrl, nameof(hqBaseUrl)).Trim().TrimEnd('/'),
            CredentialId = Guard.AgainstEmpty(credentialId, nameof(credentialId)),
            IsActive = true,
            EnrolledAtUtc = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>Binds this identity to a (new) HQ enrollment and re-activates it.</summary>
    public void Rebind(Guid branchId, string branchCode, string branchName, Guid hqCompanyId, string hqBaseUrl, Guid credentialId)
    {
        BranchId = Guard.AgainstEmpty(branchId, nameof(branchId));
        BranchCode = Guard.AgainstNullOrWhiteSpace(branchCode, nameof(branchCode)).Trim().ToUpperInvariant();
        BranchName = Guard.AgainstNullOrWhiteSpace(branchName, nameof(branchName)).Trim();
        HqCompanyId = Guard.AgainstEmpty(hqCompanyId, nameof(hqCompanyId));
        HqBaseUrl = Guard.AgainstNullOrWhiteSpace(hqBaseUrl, nameof(hqBaseUrl)).Trim().TrimEnd('/');
        CredentialId = Guard.AgainstEmpty(credentialId, nameof(credentialId));
        IsActive = true;
        EnrolledAtUtc = DateTimeOffset.UtcNow;
        DisabledAtUtc = null;
    }

    /// <summary>
    /// This sets only the stamp, and leaves IntegrityVerifiedAtUtc and the watermark as they are.
    /// </summary>
    public void SetBaseline(string databaseStamp)
        => VerifiedDatabaseStamp = Guard.AgainstNullOrWhiteSpace(databaseStamp, nameof(databaseStamp));

    public void PlaceHold(string reason, DateTimeOffset nowUtc)
    {
        // A second hold keeps the original reason and start time, so IntegrityHoldSinceUtc stays
        // the time of the first hold.
        if (IntegrityHold)
        {
            return;
        }

        reason = Guard.AgainstNullOrWhiteSpace(reason, nameof(reason)).Trim();
        IntegrityHold = true;
        IntegrityHoldReason = reason.Length > 1000 ? reason[..1000] : reason;
        IntegrityHoldSinceUtc = nowUtc;
    }

    /// <summary>
    /// Releasing a hold also records the verification, so the stamp must be supplied even if no
    /// hold was active.
    /// </summary>
    public void ReleaseHold(string databaseStamp, Guid? hqEventId, DateTimeOffset nowUtc)
    {
        IntegrityHold = false;
        IntegrityHoldReason = null;
        IntegrityHoldSinceUtc = null;
        VerifiedDatabaseStamp = Guard.AgainstNullOrWhiteSpace(databaseStamp, nameof(databaseStamp));
        VerifiedHqEventId = hqEventId;
        IntegrityVerifiedAtUtc = nowUtc;
    }

    /// <summary>Records HQ's own current audit-ledger watermark — separate from
    /// <see cref="ReleaseHold"/> so the watermark can advance without a release.</summary>
    public void NoteHqWatermark(Guid? hqEventId) => VerifiedHqEventId = hqEventId;

    public void Disable()
    {
        IsActive = false;
        // Disabling does not clear the enrollment fields; Rebind is the way to activate again.
        DisabledAtUtc = DateTimeOffset.UtcNow;
    }
}
