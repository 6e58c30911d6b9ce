namespace ElraTro.Desktop.Core.Backup;

/// <summary>A <c>.zip</c> together with its sidecar metadata (manifest) if present.</summary>
public sealed record WeeklyBackupFile(string ZipPath, string InfoPath, long ZipBytes, long BackupBytes, string BackupSha256);
