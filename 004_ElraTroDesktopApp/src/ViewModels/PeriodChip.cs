/*
 * Holds a fixed date range with its label, tooltip text, quarter flag and enabled flag. Only the
 * selection state can change, and changing it raises a notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace ElraTro.Desktop.App.ViewModels;

// One quick-period chip.
public sealed partial class PeriodChip : ObservableObject
{
    /// <summary>
    /// The toolkit generates a notifying IsSelected property from this field.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public PeriodChip(string label, string tip, DateOnly from, DateOnly to, bool isQuarter, bool enabled)
    {
        Label = label; Tip = tip; From = from; To = to; IsQuarter = isQuarter; IsEnabled = enabled;
    }

    public string Label { get; }
    public string Tip { get; }
    public DateOnly From { get; }
    public DateOnly To { get; }
    public bool IsQuarter { get; }
    public bool IsEnabled { get; }
}
