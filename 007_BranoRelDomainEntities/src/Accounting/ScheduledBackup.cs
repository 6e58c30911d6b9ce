/*
 * Keeps two records for a company's backups. The configuration row holds the schedule, retention,
 * storage path, password and a summary of the last run. The log row records a single run. A log
 * starts as Running with a start time and is finished by Complete or Fail. RecordOutcome replaces
 * the file name and size only when the status is exactly "Success", so a failed run leaves the
 * last good file on record. Times come from the system UTC clock at the moment of the call. The
 * log does not derive from BaseAuditableEntity and creates its own Id.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// Per-company configuration for automated daily database backups: when to run, whether it is
/// on, where copies are written, how long copies are kept, and the backup password.
/// </summary>
public class ScheduledBackupConfiguration : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }

    // 24h HH:mm
    public string BackupTime { get; private set; } = "23:00";

    public bool IsEnabled { get; private set; }

    public string? BackupPassword { get; private set; }

    public int RetentionDays { get; private set; } = 30;

    public string? StoragePath { get; private set; }

    public DateTime? LastBackupTime { get; private set; }

    public string? LastBackupStatus { get; private set; }

    public string? LastErrorMessage { get; private set; }

    public string? LastBackupFile { get; private set; }

    public long? LastBackupSizeBytes { get; private set; }

    private ScheduledBackupConfiguration() { }

    public ScheduledBackupConfiguration(
        Guid companyId,
        bool isEnabled = false,
        string backupTime = "23:00",
        string? backupPassword = null,
        int retentionDays = 30,
        string? storagePath = null)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        IsEnabled = isEnabled;
        // A blank time falls back to 23:00. Other text is trimmed but not parsed, so it is stored
        // whatever its format.
        BackupTime = string.IsNullOrWhiteSpace(backupTime) ? "23:00" : backupTime.Trim();
        BackupPassword = string.IsNullOrWhiteSpace(backupPassword) ? null : backupPassword.Trim();
        // Retention is at least one day: 0 or -5 becomes 1.
        RetentionDays = Math.Max(1, retentionDays);
        StoragePath = storagePath?.Trim();
    }

    public void UpdateSettings(
        bool isEnabled,
        string backupTime,
        string? backupPassword,
        int retentionDays,
        string? storagePath = null)
    {
        IsEnabled = isEnabled;
        BackupTime = string.IsNullOrWhiteSpace(backupTime) ? "23:00" : backupTime.Trim();
        // A null password keeps the stored one, and whitespace clears it. This lets other settings
        // be edited without sending the password again.
        if (backupPassword is not null)
            BackupPassword = string.IsNullOrWhiteSpace(backupPassword) ? null : backupPassword.Trim();
        RetentionDays = Math.Max(1, retentionDays);
        // The path changes only when a non-blank value is given. A null or blank value keeps the
        // current path, so this method cannot clear it.
        if (!string.IsNullOrWhiteSpace(storagePath))
            StoragePath = storagePath.Trim();
    }

    public void RecordOutcome(string status, string? fileName, long? fileSizeBytes, string? errorMessage = null)
    {
        LastBackupTime = DateTime.UtcNow;
        LastBackupStatus = status;
        // The error message is overwritten on every call, so a successful run with no message
        // clears the previous error.
        LastErrorMessage = errorMessage;
        // The match is exact and case-sensitive. "success" would update the time, status and error
        // but keep the old file name and size.
        if (status == "Success")
        {
            LastBackupFile = fileName;
            LastBackupSizeBytes = fileSizeBytes;
        }
    }
}

public class ScheduledBackupLog : ICompanyScoped
{
    public Guid Id { get; private set; }

    public Guid CompanyId { get; private set; }

    public DateTime StartTime { get; private set; }

    public DateTime? EndTime { get; private set; }

    public string TriggerType { get; private set; } = "Scheduled";

    public string Status { get; private set; } = "Running";

    public string? FileName { get; private set; }

    public long FileSizeBytes { get; private set; }

    public string? ErrorMessage { get; private set; }

    public DateTimeOffset CreatedAtUtc { get; private set; } = DateTimeOffset.UtcNow;

    private ScheduledBackupLog() { }

    public ScheduledBackupLog(Guid companyId, string triggerType = "Scheduled")
    {
        // The Id is generated here because this class has no auditable base to supply one.
        Id = Guid.NewGuid();
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        TriggerType = triggerType;
        StartTime = DateTime.UtcNow;
        Status = "Running";
        CreatedAtUtc = DateTimeOffset.UtcNow;
    }

    public void Complete(string fileName, long fileSizeBytes)
    {
        EndTime = DateTime.UtcNow;
        Status = "Success";
        FileName = fileName;
        FileSizeBytes = fileSizeBytes;
        ErrorMessage = null;
    }

    /// <summary>
    /// Fail keeps any FileName and FileSizeBytes already set, while Complete clears ErrorMessage.
    /// </summary>
    public void Fail(string errorMessage)
    {
        EndTime = DateTime.UtcNow;
        Status = "Failed";
        ErrorMessage = errorMessage;
    }
}
