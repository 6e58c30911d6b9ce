namespace ElraTro.Desktop.Core.Backup;

/// <summary>
/// A rough restore time for a company backup, from its size and how many vouchers (and masters)
/// it holds - a promise that the tool is alive, not a timer that must be hit.
/// </summary>
public static class RestoreEstimate
{
    public static string Text(long sizeBytes, int? vouchers, int? masters = null)
    {
        // About 2 s per MB read and decrypted, 1 s per 500 vouchers and per 2,000 masters written.
        var seconds = 10d + sizeBytes / (1024d * 1024d) * 2 + (vouchers ?? 0) / 500d + (masters ?? 0) / 2000d;
        if (seconds < 60) return "under a minute";
        var minutes = (int)Math.Ceiling(seconds / 60);
        return minutes == 1 ? "about a minute" : $"about {minutes} minutes";
    }
}
