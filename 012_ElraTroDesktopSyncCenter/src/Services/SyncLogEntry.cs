namespace ElraTro.Desktop.SyncCenter.Services;

/// <summary>One row of dbo.SyncLog.</summary>
public sealed record SyncLogEntry(DateTimeOffset AtUtc, string Level, string Message);
