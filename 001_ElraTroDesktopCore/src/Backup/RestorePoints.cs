namespace ElraTro.Desktop.Core.Backup;

/// <summary>Picks among the restore points kept for one company.</summary>
public static class RestorePoints
{
    /// <summary>The newest backup that passes <paramref name="isHealthy"/>; null when none does.</summary>
    public static T? NewestHealthy<T>(IEnumerable<T> backups, Func<T, DateTime> takenAt, Func<T, bool> isHealthy)
        where T : class =>
        backups.Where(isHealthy).OrderByDescending(takenAt).FirstOrDefault();
}
