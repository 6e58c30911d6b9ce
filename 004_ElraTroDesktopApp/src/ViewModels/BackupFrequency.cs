/*
 * Wraps a backup interval in minutes with a display label, which ToString also returns.
 */
namespace ElraTro.Desktop.App.ViewModels;

public sealed class BackupFrequency
{
    public BackupFrequency(int minutes) => Minutes = minutes;

    public int Minutes { get; }

    /// <summary>
    /// Zero means once a day, and 30 gives "Every 30 minutes".
    /// </summary>
    public string Label => Minutes switch
    {
        0 => "Once a day",
        60 => "Every hour",
        _ => $"Every {Minutes} minutes"
    };

    public override string ToString() => Label;
}
