/*
 * One day's row in the weekly backup overview, with the day's name and file presence derived from
 * it.
 */
namespace ElraTro.Desktop.Core.Backup;

/// <summary>One row of the weekly-backup overview.</summary>
public sealed record WeeklyBackupSlot(
    System.DayOfWeek Day,
    string Folder,
    string? File,
    System.DateTime? TakenAt,
    long SizeBytes,
    string Health,
    System.DateTime? LastTransactionUtc = null,
    int? Vouchers = null)
{
    /// <summary>
    /// Uses the enum name, e.g. DayOfWeek.Monday gives "Monday".
    /// </summary>
    public string DayName => Day.ToString();
    /// <summary>
    /// True whenever File is non-null, including an empty string.
    /// </summary>
    public bool Exists => File is not null;
}
