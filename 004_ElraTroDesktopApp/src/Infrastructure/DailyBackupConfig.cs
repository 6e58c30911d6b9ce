using System;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>Settings > Database: the daily automatic backup (LAN, many-PC practice).</summary>
public sealed record DailyBackupConfig(bool Enabled, TimeOnly Time, string Folder,
    string? ExternalFolder, string? CloudFolder = null);
