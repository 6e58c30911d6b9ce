namespace ElraTro.Desktop.Core.Backup;

/// <summary>When the daily backup is due.</summary>
public static class DailyBackupSchedule
{
    /// <summary>
    /// Due when it is switched on, the set time of day has passed, and no backup has been made
    /// today yet.
    /// </summary>
    public static bool IsDue(bool enabled, TimeOnly time, DateOnly? lastDate, DateTime now) =>
        enabled && TimeOnly.FromDateTime(now) >= time && lastDate != DateOnly.FromDateTime(now);
}
