namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>The latest backup, its check, and the state of its copies.</summary>
public sealed record DailyBackupStatus(
    DateOnly? LastDate,
    string? LastResult,
    bool LastOk,
    string? LastHealth,
    string? ExternalResult,
    bool ExternalPending,
    string? CloudResult = null,
    bool CloudPending = false);
