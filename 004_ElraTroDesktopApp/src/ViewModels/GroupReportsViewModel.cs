using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Core.Settings;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Group-level report hub — the entry point for the Group tab. Shows the reports
/// that aggregate across ALL companies in the group. Reports are opened through
/// RequestOpenReport.
/// </summary>
public partial class GroupReportsViewModel : ViewModelBase
{
    private readonly ISettingsStore _settings;

    public GroupReportsViewModel(ISettingsStore settings) => _settings = settings;

    public IReadOnlyList<ReportDefinition> Reports => ReportCatalog.Group;

    /// <summary>
    /// Falls back to "Group Company" when the store has no "ActiveCompanyName" value or returns
    /// null for it, so the header never shows an empty binding.
    /// </summary>
    public string GroupName => _settings.Get<string>("ActiveCompanyName", null) ?? "Group Company";

    /// <summary>Raised to ask MainWindowViewModel to open a report via the runner.</summary>
    public event Action<ReportDefinition> RequestOpenReport;

    /// <summary>
    /// The toolkit generates the bindable SelectedReport property that Open falls back on.
    /// </summary>
    [ObservableProperty] private ReportDefinition _selectedReport;

    /// <summary>Open a report definition. Falls back to the selected row.</summary>
    [RelayCommand]
    public void Open(ReportDefinition def)
    {
        // A command parameter from a row takes precedence; a null parameter, such as from a
        // toolbar button, uses the current selection instead.
        def ??= SelectedReport;
        // With no parameter, no selection or no subscriber, nothing is raised.
        if (def != null) RequestOpenReport?.Invoke(def);
    }

    public event Action RequestPaymentApprovals;

    [RelayCommand]
    public void OpenPaymentApprovals() => RequestPaymentApprovals?.Invoke();
}
