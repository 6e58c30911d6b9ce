/*
 * Holds descriptive text set once at creation, plus an Enabled flag whose generated property
 * raises change notifications, so a bound switch shows and updates it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One marketplace module, painted as a switch.
/// </summary>
public partial class MarketModule : ObservableObject
{
    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string ConfigField { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;

    [ObservableProperty] private bool _enabled;
}
