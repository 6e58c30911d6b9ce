namespace ElraTro.Desktop.Core.Backup;

/// <summary>Metadata attached to portable backups for integrity verification and identification.</summary>
public record BackupFileInfo(
    string FilePath,
    string FileName,
    long SizeBytes,
    DateTimeOffset CreatedAtUtc,
    string Sha256Hash);
