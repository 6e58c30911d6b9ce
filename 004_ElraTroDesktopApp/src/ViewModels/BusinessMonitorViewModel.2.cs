/*
 * Supplies the monitor's bindable state: a reporting date, a status text, a list of metric rows
 * and three commands. The commands are built once in the constructor. KpiMetricDisplayItem is the
 * row shape that list holds.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace ElraTro.Desktop.App.ViewModels;

public partial class BusinessMonitorViewModel
{
    /// <summary>
    /// Taken from the local date when the view model is built and not updated afterwards.
    /// </summary>
    [ObservableProperty] private DateOnly _asOfDate = DateOnly.FromDateTime(DateTime.Today);
    [ObservableProperty] private string? _statusMessage;

    public ObservableCollection<KpiMetricDisplayItem> Metrics { get; } = [];

    public IRelayCommand CloseCommand { get; }
    public IAsyncRelayCommand LoadMonitorCommand { get; }
    public IAsyncRelayCommand ExportHtmlCommand { get; }

    public BusinessMonitorViewModel()
    {
        CloseCommand = new RelayCommand(() => { });
        LoadMonitorCommand = new AsyncRelayCommand(() => Task.CompletedTask);
        ExportHtmlCommand = new AsyncRelayCommand(() => Task.CompletedTask);
    }
}

/// <summary>
/// Its fields start empty rather than null, so a bound row shows blank text.
/// </summary>
public sealed class KpiMetricDisplayItem
{
    public string MetricName { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
}
