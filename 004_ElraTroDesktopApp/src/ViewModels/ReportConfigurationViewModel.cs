/*
 * Loads the active company's report configuration lines and GP PL heads and wraps each one in an
 * item view model that shares sorted picker lists. Keeps filtered copies of both lists for
 * display. InitializeAsync sets the starting tab and then loads. Each item saves itself, and
 * SaveAllGeneralConfigsAsync saves every configuration line in turn.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;

namespace ElraTro.Desktop.App.ViewModels;

public partial class ReportConfigurationViewModel : ViewModelBase, IKeyboardScreen
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _selectedGpPlSection = "All";

    /// <summary>
    /// These are the full lists built by LoadAsync; the Filtered collections hold subsets of the
    /// same instances and are rebuilt by FilterLines.
    /// </summary>
    public ObservableCollection<ReportConfigItemViewModel> ConfigLines { get; } = new();
    public ObservableCollection<ReportConfigItemViewModel> FilteredConfigLines { get; } = new();

    public ObservableCollection<GpPlHeadItemViewModel> GpPlHeads { get; } = new();
    public ObservableCollection<GpPlHeadItemViewModel> FilteredGpPlHeads { get; } = new();
    /// <summary>
    /// "All" turns off the section test in FilterLines; every other entry is compared with
    /// GpPlHeadItemViewModel.SectionLabel.
    /// </summary>
    public IReadOnlyList<string> GpPlSections { get; } =
        new[] { "All", "Trading & GP", "Exclusive Cost", "Group Cost", "Net Profit",
                "Repayment & Tax Paid", "Net Effect", "Margins" };

    public ReportConfigurationViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    [RelayCommand]
    public void Close() => RequestClose?.Invoke();
    public event Action? RequestClose;

    public async Task InitializeAsync(int initialTab = 0)
    {
        SelectedTabIndex = initialTab;
        await LoadAsync();
    }

    partial void OnSearchTextChanged(string value) => FilterLines();

    partial void OnSelectedGpPlSectionChanged(string value) => FilterLines();

    [RelayCommand]
    public async Task LoadAsync()
    {
        // A missing or null setting falls back to Guid.Empty, which stops the load with an error
        // before any request is sent.
        var companyId = _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;
        if (companyId == Guid.Empty) { ErrorMessage = "Select a company first (File > Switch Company)."; return; }

        IsLoading = true; ErrorMessage = null; StatusMessage = "Loading report configurations...";
        try
        {
            // All five requests start before any of them is awaited, so they run at the same time.
            var groupsTask = _client.AccountGroups.GetAllAsync(companyId);
            var itemGroupsTask = _client.Inventory.GetItemGroupsAsync(companyId);
            var ledgersTask = _client.Ledgers.GetAllAsync(companyId, 1, 100_000);
            var configsTask = _client.ReportConfigurations.GetReportConfigurationsAsync(companyId);
            var gpPlTask = _client.ReportConfigurations.GetGpPlConfigAsync(companyId);

            // If any request fails, WhenAll throws and control jumps to the catch before the
            // collections are cleared, so the lines loaded earlier stay on screen.
            await Task.WhenAll(groupsTask, itemGroupsTask, ledgersTask, configsTask, gpPlTask);

            // Awaiting a task that has already finished just reads its result; every item view
            // model receives the same name-sorted picker lists.
            var accountGroups = (await groupsTask).OrderBy(g => g.Name)
                .Select(g => new PickerItem(g.Id, g.Name)).ToList();
            var itemGroups = (await itemGroupsTask).OrderBy(ig => ig.Name)
                .Select(ig => new PickerItem(ig.Id, ig.Name)).ToList();
            var ledgers = (await ledgersTask).Items.OrderBy(l => l.Name)
                .Select(l => new PickerItem(l.Id, l.Name)).ToList();

            var configs = await configsTask;
            var gpPl = await gpPlTask;

            ConfigLines.Clear();
            foreach (var line in configs.Reports)
            {
                var vm = new ReportConfigItemViewModel(line, accountGroups, itemGroups, _client, companyId);
                // Items report their own saves through this event, and the handler only updates
                // the status text.
                vm.ConfigurationSaved += () => StatusMessage = "Saved successfully to database (applies to Desktop & Web).";
                ConfigLines.Add(vm);
            }

            GpPlHeads.Clear();
            foreach (var head in gpPl)
            {
                var vm = new GpPlHeadItemViewModel(head, accountGroups, ledgers, _client, companyId);
                vm.ConfigurationSaved += () => StatusMessage = "GP PL mappings saved to database (applies to Desktop & Web).";
                GpPlHeads.Add(vm);
            }

            FilterLines();
            StatusMessage = $"{ConfigLines.Count} configurable reports · {GpPlHeads.Count} GP PL heads ready";
        }
        catch (Exception ex) { ErrorMessage = "Failed to load report configurations: " + ex.Message; StatusMessage = null; }
        finally { IsLoading = false; }
    }

    private void FilterLines()
    {
        var q = SearchText.Trim().ToLowerInvariant();
        FilteredConfigLines.Clear();
        foreach (var l in ConfigLines)
        {
            // The match ignores case and looks for the text inside the display name or the key; an
            // empty or whitespace-only search keeps every line, e.g. "cost" matches the key
            // "GroupCost".
            if (string.IsNullOrEmpty(q) || l.DisplayName.ToLowerInvariant().Contains(q) ||
                l.ReportKey.ToLowerInvariant().Contains(q))
                FilteredConfigLines.Add(l);
        }

        FilteredGpPlHeads.Clear();
        foreach (var h in GpPlHeads)
        {
            var matchSearch = string.IsNullOrEmpty(q) || h.DisplayName.ToLowerInvariant().Contains(q) ||
                h.HeadKey.ToLowerInvariant().Contains(q);
            // A head is kept only when both tests pass, e.g. search "tax" with section "Net
            // Profit" keeps only Net Profit heads whose name or key contains "tax".
            var matchSection = SelectedGpPlSection == "All" ||
                GpPlHeadItemViewModel.SectionLabel(h.Section) == SelectedGpPlSection;
            if (matchSearch && matchSection) FilteredGpPlHeads.Add(h);
        }
    }

    [RelayCommand]
    public async Task SaveAllGeneralConfigsAsync()
    {
        IsLoading = true; StatusMessage = "Saving all configurations...";
        try
        {
            // Lines are saved one after another; an exception from one line ends the loop, so the
            // lines after it are not saved.
            foreach (var line in ConfigLines) await line.SaveAsync();
            StatusMessage = "All report configurations saved and synced to database.";
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsLoading = false; }
    }

    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        // Escape closes the screen even while the user is typing; it is the only key that returns
        // true.
        if (key == Key.Escape) { Close(); return true; }
        return false;
    }
}
