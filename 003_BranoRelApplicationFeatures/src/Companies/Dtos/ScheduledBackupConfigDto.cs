namespace BranoRel.Application.Features.Companies.Dtos;

/// <summary>
/// Metadata about a scheduled backup .zip file.
/// </summary>
public record ScheduledBackupFileDto(
    string FileName,
    long FileSizeBytes,
    DateTime CreatedAtUtc,
    // How the backup was triggered; defaults to "Scheduled".
    string TriggerType = "Scheduled",
    // Optional transaction statistics of the backup.
    int? VoucherCount = null,
    DateTime? LastTransactionAtUtc = null
);

/// <summary>
/// Per-company scheduled backup configuration + the most recent backup .zip files.
/// </summary>
public record ScheduledBackupConfigDto(
    Guid CompanyId,
    bool IsEnabled,
    string BackupTime,
    bool HasCustomPassword,
    int RetentionDays,
    DateTime? LastBackupTime,
    string? LastBackupStatus,
    string? LastErrorMessage,
    string? LastBackupFile,
    long? LastBackupSizeBytes,
    IReadOnlyList<ScheduledBackupFileDto> RecentBackups
);
