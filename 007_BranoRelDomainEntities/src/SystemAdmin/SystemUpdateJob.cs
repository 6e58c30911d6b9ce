using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.SystemAdmin;

/// <summary>
/// One software-update attempt. Records who kicked it off, the overall status,
/// a full step log, and the path of the pre-update backup.
///
/// System-wide, not per-company.
/// </summary>
public class SystemUpdateJob : BaseAuditableEntity
{
    public Guid InitiatedByUserId { get; private set; }
    public string InitiatedByUserName { get; private set; } = null!;

    /// <summary>
    /// Human-readable release tag recorded on this attempt (e.g. "v2.0.3").
    /// </summary>
    public string Version { get; private set; } = "v2.0.0";
    public string? ReleaseNotes { get; private set; }

    /// <summary>
    /// Location of the verified pre-update backup archive. Null until set.
    /// </summary>
    public string? BackupPath { get; private set; }

    public SystemUpdateStatus Status { get; private set; } = SystemUpdateStatus.Pending;
    public DateTimeOffset StartedAtUtc { get; private set; }
    public DateTimeOffset? CompletedAtUtc { get; private set; }

    /// <summary>Step text of the most recent status change.</summary>
    public string? CurrentStep { get; private set; }

    /// <summary>Full timestamped log of every step.</summary>
    public string LogText { get; private set; } = string.Empty;

    /// <summary>Populated if Status = Failed - the message that halted the run.</summary>
    public string? ErrorMessage { get; private set; }

    /// <summary>
    /// Path to the staged backend release folder. Null until set.
    /// </summary>
    public string? BackendReleaseFolder { get; private set; }

    /// <summary>
    /// Set once the backend restart has been handed off.
    /// </summary>
    public bool BackendRestartApplied { get; private set; }

    /// <summary>
    /// Parameterless constructor for materialization; it skips the guards and the opening log
    /// entries.
    /// </summary>
    private SystemUpdateJob() { }

    public SystemUpdateJob(Guid initiatedByUserId, string initiatedByUserName, string? version = null, string? releaseNotes = null)
    {
        InitiatedByUserId = Guard.AgainstEmpty(initiatedByUserId, nameof(initiatedByUserId));
        InitiatedByUserName = Guard.AgainstNullOrWhiteSpace(initiatedByUserName, nameof(initiatedByUserName));
        // A null or blank version keeps the default tag, so the opening log line always names a
        // version.
        if (!string.IsNullOrWhiteSpace(version)) Version = version;
        ReleaseNotes = releaseNotes;
        Status = SystemUpdateStatus.Pending;
        StartedAtUtc = DateTimeOffset.UtcNow;
        // Written after Version and ReleaseNotes are set so the log reflects the final values.
        AppendLog($"Software update {Version} requested by {InitiatedByUserName}.");
        if (!string.IsNullOrWhiteSpace(ReleaseNotes)) AppendLog($"Release Notes: {ReleaseNotes}");
    }

    public void SetBackupPath(string path)
    {
        BackupPath = Guard.AgainstNullOrWhiteSpace(path, nameof(path));
        AppendLog($"Verified pre-update backup archive location: {path}");
    }

    /// <summary>Updates the release tag/notes for an existing job; blank values are ignored.</summary>
    public void SetVersion(string version, string? releaseNotes = null)
    {
        if (!string.IsNullOrWhiteSpace(version)) Version = version;
        if (!string.IsNullOrWhiteSpace(releaseNotes)) ReleaseNotes = releaseNotes;
    }

    public void AppendLog(string line)
    {
        var stamped = $"[{DateTimeOffset.UtcNow:HH:mm:ss} UTC] {line}";
        // Entries are joined with a single newline and no trailing newline; the first entry has no
        // leading separator. Timestamps carry time of day only, so runs crossing midnight repeat
        // clock values.
        LogText = string.IsNullOrEmpty(LogText) ? stamped : LogText + "\n" + stamped;
    }

    /// <summary>
    /// No transition rules: any status may follow any other, and the step text is both stored and
    /// logged.
    /// </summary>
    public void SetStatus(SystemUpdateStatus status, string step)
    {
        Status = status;
        CurrentStep = step;
        AppendLog(step);
    }

    /// <summary>Records where the staged backend release folder landed.</summary>
    public void SetBackendReleaseFolder(string path)
    {
        BackendReleaseFolder = Guard.AgainstNullOrWhiteSpace(path, nameof(path));
        AppendLog($"Backend release staged at: {path}");
    }

    /// <summary>Marks the backend restart as handed off.</summary>
    public void MarkRestartApplied()
    {
        BackendRestartApplied = true;
        AppendLog("Backend relaunch script handed off - this process will exit shortly so the new binaries can be copied in.");
    }

    /// <summary>
    /// Sets the completion time even if the job has already failed; callers decide the order.
    /// </summary>
    public void Complete()
    {
        Status = SystemUpdateStatus.Completed;
        CompletedAtUtc = DateTimeOffset.UtcNow;
        AppendLog("Update completed successfully.");
    }

    /// <summary>
    /// Throws if errorMessage is null. The stored message is cut to 4000 characters (a
    /// 5000-character message keeps its first 4000), but the log line keeps the full text.
    /// </summary>
    public void Fail(string errorMessage)
    {
        Status = SystemUpdateStatus.Failed;
        CompletedAtUtc = DateTimeOffset.UtcNow;
        ErrorMessage = errorMessage.Length > 4000 ? errorMessage[..4000] : errorMessage;
        AppendLog($"FAILED: {errorMessage}");
    }
}
