/*
 * Keeps the latest self-report from one branch device in one row per credential, because the
 * credential id is also the row id. Create builds the empty row for a company and branch, and each
 * later Report call overwrites the snapshot. Text is trimmed and clipped, counts are floored at
 * zero and ReportedAtUtc is stamped, so the row always holds the most recent report rather than a
 * history.
 */
using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.MultiBranch;

/// <summary>
/// One device's last self-report: app version, machine, and its send queue counts.
/// Keyed one-to-one by credential id.
/// </summary>
public class BranchDeviceStatus : BaseEntity, ICompanyScoped
{
  public Guid CompanyId { get; private set; }
  public Guid BranchId { get; private set; }
  public string? AppVersion { get; private set; }
  public string? MachineName { get; private set; }
  public string? OsDescription { get; private set; }
  public int PendingToSend { get; private set; }
  public int FailedToSend { get; private set; }
  public int StoppedToSend { get; private set; }
  public bool OnHold { get; private set; }

  /// <summary>Latest send time reported by the device; never moves backwards.</summary>
  public DateTimeOffset? LastSentAtUtc { get; private set; }

  public string? LastProblem { get; private set; }
  public DateTimeOffset ReportedAtUtc { get; private set; }

  private BranchDeviceStatus()
  {
  }

  /// <summary>Shares its credential id as the row id.</summary>
  public static BranchDeviceStatus Create(Guid credentialId, Guid companyId, Guid branchId) =>
    new()
    {
      Id = credentialId,
      CompanyId = companyId,
      BranchId = branchId,
    };

  /// <summary>
  /// Every field is replaced on each call except LastSentAtUtc, which only advances; a report with
  /// a null last-sent time leaves the stored value unchanged.
  /// </summary>
  public void Report(
    string? appVersion,
    string? machineName,
    string? osDescription,
    int pendingToSend,
    int failedToSend,
    int stoppedToSend,
    bool onHold,
    DateTimeOffset? lastSentAtUtc,
    string? lastProblem,
    DateTimeOffset nowUtc)
  {
    // Blank or whitespace input becomes null, and longer text is trimmed and then cut to the
    // limit. For example, Cut("  abcdef ", 3) gives "abc".
    string? Cut(string? s, int max) => string.IsNullOrWhiteSpace(s) ? null : s.Trim().Length > max ? s.Trim()[..max] : s.Trim();
    AppVersion = Cut(appVersion, 50);
    MachineName = Cut(machineName, 100);
    OsDescription = Cut(osDescription, 200);
    // Negative counts are stored as 0; for example, -4 pending becomes 0 while 7 stays 7.
    PendingToSend = Math.Max(0, pendingToSend);
    FailedToSend = Math.Max(0, failedToSend);
    StoppedToSend = Math.Max(0, stoppedToSend);
    OnHold = onHold;
    if (lastSentAtUtc is not null && (LastSentAtUtc is null || lastSentAtUtc > LastSentAtUtc))
      LastSentAtUtc = lastSentAtUtc;
    LastProblem = Cut(lastProblem, 1000);
    // ReportedAtUtc takes the caller's clock, not the device's own send time.
    ReportedAtUtc = nowUtc;
  }
}
