namespace ElraTro.Desktop.SyncCenter.Services;

/// <summary>One of HQ's Tally exports for this branch, as the Tally tab lists it.</summary>
public sealed record TallyExportRow(string Name, string Companies, string Every, string LastRun, string Status);
