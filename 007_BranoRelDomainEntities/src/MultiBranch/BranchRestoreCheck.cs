using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.MultiBranch;

/// <summary>
/// One HQ↔branch voucher-integrity verification: what triggered it, which device
/// ran it, how it ended and the counts it found. This row only records what was
/// found; it never changes data on its own.
/// </summary>
public class BranchRestoreCheck : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public Guid BranchId { get; private set; }

    /// <summary>The <c>BranchSyncCredential</c> whose request triggered this check —
    /// null when there is no specific credential.</summary>
    public Guid? CredentialId { get; private set; }

    /// <summary>Self-reported label of whichever device ran the check.</summary>
    public string Device { get; private set; } = null!;

    /// <summary>Who/what triggered this check, freeform — kept as a string rather
    /// than a typed enum.</summary>
    public string Trigger { get; private set; } = null!;

    /// <summary>When the check ran and when it finished.</summary>
    public DateTimeOffset StartedAtUtc { get; private set; }
    public DateTimeOffset FinishedAtUtc { get; private set; }

    /// <summary>How this check ended: "Matched", "Corrected", "Mismatch" or
    /// "Overridden".</summary>
    public string Outcome { get; private set; } = null!;

    public int HqVouchers { get; private set; }
    public int BranchVouchers { get; private set; }
    public int Downloaded { get; private set; }
    public int Updated { get; private set; }
    public int DeletedAtBranch { get; private set; }
    public int Resent { get; private set; }
    public int Conflicts { get; private set; }
    public int Remaining { get; private set; }

    /// <summary>Master-data corrective packages queued alongside the vouchers.</summary>
    public int MasterPackages { get; private set; }

    /// <summary>Optional freeform detail — capped, never required.</summary>
    public string? Summary { get; private set; }

    private BranchRestoreCheck()
    {
    }

    public static BranchRestoreCheck Create(
        Guid companyId,
        Guid branchId,
        Guid? credentialId,
        string device,
        string trigger,
        DateTimeOffset startedAtUtc,
        DateTimeOffset finishedAtUtc,
        string outcome,
        int hqVouchers,
        int branchVouchers,
        int downloaded,
        int updated,
        int deletedAtBranch,
        int resent,
        int conflicts,
        int remaining,
        int masterPackages,
        string? summary)
    {
        // The comparison is exact and case-sensitive, so "matched" is rejected.
        if (outcome is not ("Matched" or "Corrected" or "Mismatch" or "Overridden"))
        {
            throw new ArgumentException($"Unknown restore check outcome '{outcome}'.", nameof(outcome));
        }

        return new BranchRestoreCheck
        {
            CompanyId = companyId,
            BranchId = branchId,
            CredentialId = credentialId,
            Device = Cap(device, 200, "unknown PC"),
            Trigger = Cap(trigger, 1000, "Manual check"),
            StartedAtUtc = startedAtUtc,
            FinishedAtUtc = finishedAtUtc < startedAtUtc ? startedAtUtc : finishedAtUtc,
            Outcome = outcome,
            HqVouchers = Math.Max(0, hqVouchers),
            BranchVouchers = Math.Max(0, branchVouchers),
            Downloaded = Math.Max(0, downloaded),
            Updated = Math.Max(0, updated),
            DeletedAtBranch = Math.Max(0, deletedAtBranch),
            Resent = Math.Max(0, resent),
            Conflicts = Math.Max(0, conflicts),
            Remaining = Math.Max(0, remaining),
            MasterPackages = Math.Max(0, masterPackages),
            Summary = string.IsNullOrWhiteSpace(summary) ? null : Cap(summary, 4000, string.Empty),
        };
    }

    internal static string Cap(string s, int max, string fallback)
    {
        // Input is trimmed before capping, and blank input takes the fallback, which is returned
        // uncapped.
        var trimmed = string.IsNullOrWhiteSpace(s) ? fallback : s.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }
}
