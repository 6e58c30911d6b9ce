namespace ElraTro.Desktop.App.ViewModels;

/// <summary>One marketplace sync run: which module, when, how it ended, and why it failed if it failed.</summary>
public sealed record MarketSyncLogRow(
    string Started,
    string Module,
    string Direction,
    string Trigger,
    string Status,
    int Processed,
    int Succeeded,
    int Failed,
    string Error);
