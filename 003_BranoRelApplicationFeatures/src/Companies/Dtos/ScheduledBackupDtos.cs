/*
 * Records carrying scheduled backup settings for an update, and one backup history entry.
 */
namespace BranoRel.Application.Features.Companies.Dtos;

public record UpdateScheduledBackupConfigDto(bool IsEnabled, string BackupTime, string? BackupPassword, int RetentionDays);

public record BackupHistoryDto(int Id, DateTime BackupDate, string BackupType, string FilePath, string? Status, long FileSize, string? ErrorMessage);
