using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// A Tally export run definition — a runner machine writes the Tally file(s)
/// for the selected branches, on a schedule or on demand.
///
/// <para>
/// The profile carries the <b>watermark</b> — the UTC time up to which it has
/// already sent data. After a good run the watermark advances to the data
/// snapshot time minus 2 minutes (a 2-minute overlap so a voucher recorded
/// mid-export is caught by the next run). The watermark is advanced only on a
/// <i>reported</i> success — so a run the machine dies mid-way through is
/// simply retried.
/// Files are written in one of two shapes: ONE file for all the profile's
/// branches, or one file per branch.
/// </para>
/// </summary>
public class TallyExportProfile : BaseAuditableEntity, ICompanyScoped
{
    /// <summary>
    /// Every profile belongs to one company; none of the methods below ever reassigns it.
    /// </summary>
    public Guid CompanyId { get; private set; }

    /// <summary>Free text the user picks (e.g. "Daily books export").</summary>
    public string Name { get; private set; } = null!;

    public bool IsEnabled { get; private set; } = true;

    /// <summary>The runner machine that owns (runs) this profile.</summary>
    public Guid RunnerBranchId { get; private set; }

    /// <summary>The branches this profile exports, as a JSON array.</summary>
    public string BranchIdsJson { get; private set; } = "[]";

    /// <summary>true → one file per branch; false → one combined file.</summary>
    public bool PerBranch { get; private set; }

    /// <summary>The Tally company every file of this profile imports into.</summary>
    public string? TallyCompanyName { get; private set; }

    /// <summary>Whether the file carries inventory (vouchers + stock items) —
    /// some Tally companies reject inventory XML.</summary>
    public bool WithInventory { get; private set; } = true;

    /// <summary>Whether a run also carries the masters
    /// (ledgers/groups/voucher types/stock items) in the file.</summary>
    public bool IncludeMasters { get; private set; } = true;

    /// <summary>The date the profile exports from.</summary>
    public DateOnly FromDate { get; private set; }

    /// <summary>Minutes between scheduled runs of this profile.</summary>
    public int IntervalMinutes { get; private set; } = 30;

    /// <summary>Set by the hub's "Run now" — the runner runs all due profiles
    /// now, then clears this.</summary>
    public bool RunRequested { get; private set; }

    /// <summary>Vouchers up to here are on the file. Null =
    /// nothing exported yet (so the next run sends everything).</summary>
    public DateTimeOffset? WatermarkUtc { get; private set; }

    /// <summary>Provisional watermark of the IN-FLIGHT run — becomes the real
    /// watermark only when the machine reports success.</summary>
    public DateTimeOffset? PendingWatermarkUtc { get; private set; }

    /// <summary>Masters already travel in this profile's file (so later runs
    /// omit them). Cleared when the file content changes.</summary>
    public DateTimeOffset? MastersSentAtUtc { get; private set; }

    public DateTimeOffset? LastRunAtUtc { get; private set; }
    public DateTimeOffset? LastSuccessAtUtc { get; private set; }
    public bool? LastRunOk { get; private set; }
    public string? LastMessage { get; private set; }
    public int LastCreated { get; private set; }
    public int LastAltered { get; private set; }
    public int LastErrors { get; private set; }
    public string? LastMachine { get; private set; }

    private TallyExportProfile() { } // EF Core

    /// <summary>
    /// The new profile starts enabled, with a 30-minute interval and no watermark, so its first run
    /// sends everything from FromDate. Name is stored here exactly as given; only Update trims it.
    /// </summary>
    public TallyExportProfile(Guid companyId, string name)
    {
        CompanyId = companyId;
        Name = name;
    }

    public void Update(string name, bool isEnabled, Guid runnerBranchId,
                       string branchIdsJson, bool perBranch, string? tallyCompanyName,
                       bool withInventory, bool includeMasters,
                       DateOnly fromDate, int intervalMinutes)
    {
        // Changing WHAT is exported invalidates the progress marks: a new
        // branch selection, a new from-date, per-branch vs combined, a new Tally
        // company, the inventory flag — all would keep seeing old data as settled
        // forever. Start fresh instead. A schedule-only change keeps them.
        bool sameScope = PerBranch == perBranch
                      && WithInventory == withInventory
                      && BranchIdsJson == branchIdsJson
                      && string.Equals(TallyCompanyName ?? "", tallyCompanyName ?? "", StringComparison.Ordinal);
        // A from-date change is checked on its own because it is not part of the scope comparison
        // above, yet it still changes which vouchers belong on the file.
        bool changedFrom = FromDate != fromDate;

        Name = name.Trim();
        IsEnabled = isEnabled;
        RunnerBranchId = runnerBranchId;
        // BranchIdsJson is compared as a raw string, so the same branches in a different order or
        // with different spacing count as a scope change and reset progress.
        BranchIdsJson = branchIdsJson;
        PerBranch = perBranch;
        // Blank or whitespace-only names become null. The scope check above treats null and empty
        // as the same company, so clearing the name on an unnamed profile does not reset progress.
        TallyCompanyName = string.IsNullOrWhiteSpace(tallyCompanyName) ? null : tallyCompanyName.Trim();
        WithInventory = withInventory;
        IncludeMasters = includeMasters;
        FromDate = fromDate;
        // Clamped to 5..1440 minutes, at most one day. For example, 2 becomes 5 and 3000 becomes
        // 1440.
        IntervalMinutes = Math.Clamp(intervalMinutes, 5, 1440);

        // IncludeMasters, Name, IsEnabled, the runner and the interval are not in the reset test.
        // Toggling them keeps the watermark and MastersSentAtUtc.
        if (!sameScope || changedFrom) ResetProgress();
    }

    /// <summary>The hub's "Run now" button — the runner runs the due profiles at once.</summary>
    public void RequestRun()
    {
        // The flag stays set until the next RecordRun clears it, whether or not that run succeeds.
        RunRequested = true;
    }

    /// <summary>Forget the progress marks — the next run exports all the
    /// history of the selected branches again.</summary>
    public void ResetProgress()
    {
        // All three marks are cleared together. A pending watermark left behind would otherwise be
        // promoted by the next successful run and skip the history this reset is meant to resend.
        WatermarkUtc = null;
        PendingWatermarkUtc = null;
        MastersSentAtUtc = null;
    }

    /// <summary>
    /// Mark the data snapshot the export was taken at — call BEFORE building
    /// the file, so vouchers added while the machine works are re-sent by the
    /// next run (at-least-once > vouchers silently missed forever).
    /// </summary>
    public void MarkDataTaken(DateTimeOffset nowUtc)
    {
        // `??=` keeps the first snapshot if this is called again before RecordRun. A retried build
        // therefore cannot push the watermark past data the first attempt may have missed.
        PendingWatermarkUtc ??= nowUtc;
    }

    /// <summary>
    /// Record a run: always the status strings; on success also promote the
    /// pending watermark (to "snapshot − 2 min") and mark
    /// masters as sent when this run carried them.
    /// </summary>
    public void RecordRun(bool ok, string? message, int created, int altered, int errors,
                          bool mastersSent, string machine, DateTimeOffset nowUtc)
    {
        // The status fields are overwritten on every run, failed or not. Only LastSuccessAtUtc and
        // the watermarks depend on ok.
        LastRunAtUtc = nowUtc;
        LastRunOk = ok;
        LastMessage = Cut(message, 2000);
        // Negative counts are stored as 0.
        LastCreated = Math.Max(0, created);
        LastAltered = Math.Max(0, altered);
        LastErrors = Math.Max(0, errors);
        LastMachine = Cut(machine, 100);
        // Cleared on every reported run, including failures, so a failed "Run now" is not repeated
        // until the user asks again.
        RunRequested = false;

        if (ok)
        {
            LastSuccessAtUtc = nowUtc;
            // With no pending snapshot (MarkDataTaken was never called), a success leaves
            // WatermarkUtc unchanged. Example: snapshot 10:00 gives a watermark of 09:58.
            if (PendingWatermarkUtc is { } p)
                WatermarkUtc = p.AddMinutes(-2); // overlap: catch vouchers recorded mid-export
            // This reads PendingWatermarkUtc before it is cleared below, so this order must stay.
            // Without a snapshot, the run time is used instead.
            if (mastersSent)
                MastersSentAtUtc = PendingWatermarkUtc?.AddMinutes(-2) ?? nowUtc;
        }
        // Cleared on failure too, so the next run takes a fresh snapshot and the old watermark
        // stays in force.
        PendingWatermarkUtc = null;
    }

    /// <summary>
    /// Trims first, then cuts to max characters; blank input becomes null. Example: a
    /// 2,500-character message keeps its first 2,000.
    /// </summary>
    private static string? Cut(string? s, int max) =>
        string.IsNullOrWhiteSpace(s) ? null : (s.Trim().Length > max ? s.Trim()[..max] : s.Trim());
}
