using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// Issue kinds a Tally compare can report. The first three cross-reference
/// the two books per voucher; NotInTally, Duplicate and ErpOnly are the
/// audit kinds (see <see cref="AuditKinds"/>).
/// </summary>
public static class TallySyncIssueKinds
{
    /// <summary>
    /// Values are persisted strings that must fit KindMax (40); renaming one orphans existing rows.
    /// </summary>
    public const string VoucherTypeChanged = "VoucherTypeChanged";  // same voucher id, different TallyVoucherTypeName
    public const string ReplacedInTally    = "ReplacedInTally";     // same voucher id, different bridge RefNumber
    public const string ModifiedInTally    = "ModifiedInTally";     // same voucher id, Tally AlterID changed
    public const string NotInTally         = "NotInTally";          // ERP voucher id missing from Tally
    public const string Duplicate          = "Duplicate";           // one ERP voucher number, two Tally GUIDs
    public const string ErpOnly            = "ErpOnly";             // Tally RefNumber unknown to the ERP

    /// <summary>
    /// Order: the three cross-reference kinds first, then the audit kinds.
    /// </summary>
    public static readonly string[] All =
    [
        VoucherTypeChanged, ReplacedInTally, ModifiedInTally,
        NotInTally, Duplicate, ErpOnly
    ];

    /// <summary>The three auditable kinds.</summary>
    public static readonly string[] AuditKinds = [NotInTally, Duplicate, ErpOnly];
}

public static class TallySyncIssueStatuses
{
    /// <summary>
    /// Persisted strings that must fit StatusMax (20).
    /// </summary>
    public const string Open      = "Open";
    public const string Resolved  = "Resolved";
    public const string Dismissed = "Dismissed";

    public static readonly string[] All = [Open, Resolved, Dismissed];
}

/// <summary>
/// One mismatch between the ERP voucher book and the Tally counterpart, found
/// by a comparison run.
///
/// <para>A mismatch found again refreshes LastSeenAtUtc; a healed mismatch
/// flips to Resolved with AutoResolved set.</para>
/// </summary>
public class TallySyncIssue : BaseEntity, ICompanyScoped
{
    /// <summary>
    /// Column limits. Fit trims and cuts to them rather than throwing, so longer input is silently
    /// shortened.
    /// </summary>
    public const int KindMax              = 40;
    public const int StatusMax            = 20;
    public const int TypeNameMax          = 100;
    public const int NumberMax            = 50;
    public const int GuidMax              = 100;
    public const int DescriptionMax       = 1000;
    public const int ResolutionMax        = 500;

    public Guid CompanyId { get; private set; }

    public string Kind { get; private set; } = null!;
    public string Status { get; private set; } = TallySyncIssueStatuses.Open;

    /// <summary>The ERP voucher involved; null for ErpOnly rows
    /// (the RefNumber exists only on the Tally side).</summary>
    public Guid? VoucherId { get; private set; }

    /// <summary>ERP snapshot, refreshed on every compare (a voucher can be
    /// re-saved; the report should show the current numbers).</summary>
    public string? ErpVoucherType { get; private set; }
    public string? ErpVoucherNumber { get; private set; }
    public DateOnly? ErpVoucherDate { get; private set; }
    public decimal? ErpAmount { get; private set; }

    /// <summary>Tally snapshot — the Tally side of the mismatch.</summary>
    public string? TallyVoucherType { get; private set; }
    public string? TallyVoucherNumber { get; private set; }
    public string? TallyGuid { get; private set; }
    public decimal? TallyAmount { get; private set; }

    public string Description { get; private set; } = null!;
    public string? Resolution { get; private set; }
    public bool AutoResolved { get; private set; }

    public DateTimeOffset DetectedAtUtc { get; private set; }
    public DateTimeOffset LastSeenAtUtc { get; private set; }
    public DateTimeOffset? ResolvedAtUtc { get; private set; }

    /// <summary>Attribution for a MANUAL resolve/dismiss only. Left null for
    /// every automatic resolution.</summary>
    public Guid? ResolvedByUserId { get; private set; }

    private TallySyncIssue() { } // EF Core

    /// <summary>
    /// Kind is not checked against TallySyncIssueKinds.All. A blank kind or description is rejected
    /// by the guard, and both are trimmed and cut to length.
    /// </summary>
    public TallySyncIssue(Guid companyId, string kind, Guid? voucherId, string description)
    {
        CompanyId   = Guard.AgainstEmpty(companyId, nameof(companyId));
        Kind        = Fit(Guard.AgainstNullOrWhiteSpace(kind, nameof(kind)), KindMax)!;
        VoucherId   = voucherId;
        Description = Fit(Guard.AgainstNullOrWhiteSpace(description, nameof(description)), DescriptionMax)!;
        Status      = TallySyncIssueStatuses.Open;
        // Both stamps share one clock read, so a new issue starts with DetectedAtUtc equal to
        // LastSeenAtUtc.
        DetectedAtUtc = LastSeenAtUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>Refresh the ERP side from the voucher row being compared.</summary>
    public void SetErpSnapshot(string? voucherType, string? voucherNumber,
                               DateOnly? voucherDate, decimal? amount)
    {
        // Blank values become null, so a snapshot can clear a previously stored field.
        ErpVoucherType   = Fit(voucherType, TypeNameMax);
        ErpVoucherNumber = Fit(voucherNumber, NumberMax);
        ErpVoucherDate   = voucherDate;
        ErpAmount        = amount;
    }

    /// <summary>Refresh the Tally side from the matched voucher envelope.</summary>
    public void SetTallySnapshot(string? voucherType, string? voucherNumber,
                                 string? tallyGuid, decimal? amount)
    {
        TallyVoucherType   = Fit(voucherType, TypeNameMax);
        TallyVoucherNumber = Fit(voucherNumber, NumberMax);
        TallyGuid          = Fit(tallyGuid, GuidMax);
        TallyAmount        = amount;
    }

    /// <summary>A compare found this issue again — refresh
    /// <see cref="LastSeenAtUtc"/>/description and keep it Open. A resolved or
    /// dismissed issue that reappears is re-opened (resolution cleared — the
    /// mismatch is live again).</summary>
    public void Refresh(string description)
    {
        Description = Fit(Guard.AgainstNullOrWhiteSpace(description, nameof(description)), DescriptionMax)!;
        // DetectedAtUtc is kept, so an issue's age counts from its first detection, even across
        // re-opening.
        LastSeenAtUtc = DateTimeOffset.UtcNow;
        // A dismissed issue found again is re-opened too, so dismissal does not survive a later
        // compare that still sees the mismatch.
        if (Status != TallySyncIssueStatuses.Open)
        {
            Status        = TallySyncIssueStatuses.Open;
            Resolution    = null;
            AutoResolved  = false;
            ResolvedAtUtc = null;
            ResolvedByUserId = null;
        }
    }

    /// <summary>Mark healed. <paramref name="automatic"/> true = a later
    /// compare found the mismatch gone; false = a user tick with a note.
    /// <paramref name="byUserId"/> attributes a manual resolve; it is ignored
    /// for automatic resolutions.</summary>
    public void Resolve(string resolution, bool automatic, Guid? byUserId = null)
    {
        Status        = TallySyncIssueStatuses.Resolved;
        // A blank resolution note is stored as null; only Dismiss supplies a default text.
        Resolution    = Fit(resolution, ResolutionMax);
        AutoResolved  = automatic;
        ResolvedAtUtc = DateTimeOffset.UtcNow;
        // Automatic resolutions never carry a user, even if one is passed.
        ResolvedByUserId = automatic ? null : byUserId;
    }

    /// <summary>Accepted/ignored by a user. Distinct from healed: the mismatch
    /// may well still exist, but the user has accepted it.</summary>
    public void Dismiss(string? note, Guid? byUserId)
    {
        Status        = TallySyncIssueStatuses.Dismissed;
        // A blank note is replaced with "Dismissed by user", so a dismissed row always has a
        // Resolution.
        Resolution    = Fit(string.IsNullOrWhiteSpace(note) ? "Dismissed by user" : note, ResolutionMax);
        AutoResolved  = false;
        ResolvedAtUtc = DateTimeOffset.UtcNow;
        ResolvedByUserId = byUserId;
    }

    public void Reopen()
    {
        // Unlike Refresh, this leaves Description unchanged while still stamping LastSeenAtUtc.
        Status        = TallySyncIssueStatuses.Open;
        Resolution    = null;
        AutoResolved  = false;
        ResolvedAtUtc = null;
        ResolvedByUserId = null;
        LastSeenAtUtc = DateTimeOffset.UtcNow;
    }

    private static string? Fit(string? value, int max)
    {
        // Blank becomes null. Callers that need a non-null result guard first and then apply the
        // null-forgiving operator.
        if (string.IsNullOrWhiteSpace(value)) return null;
        string t = value.Trim();
        return t.Length > max ? t[..max] : t;
    }
}
