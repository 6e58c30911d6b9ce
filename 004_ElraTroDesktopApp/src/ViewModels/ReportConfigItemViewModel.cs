/*
 * Edits and saves one report's configuration. The view model is built from a configuration line
 * plus the account and item groups that can be picked. It holds the user's choices as observable
 * properties and sends them through the client's upsert call. ScopeType decides which inputs
 * apply. The threshold and growth texts are parsed only at save time. A successful save refreshes
 * the summary and raises ConfigurationSaved.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.Reports.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class ReportConfigItemViewModel : ObservableObject
{
    private readonly IElraTroClient _client;
    private readonly Guid _companyId;

    public string ReportKey { get; }
    public string DisplayName { get; }
    public string ScopeType { get; }
    public string DefaultDescription { get; }
    public int? DefaultDaysValue { get; }
    public decimal? DefaultGrowthValue { get; }

    /// <summary>
    /// If ScopeType matches none of the listed values, all four flags are false and no inputs
    /// apply.
    /// </summary>
    public bool HasAccountGroup => ScopeType is "AccountGroup" or "AccountGroupAndDays" or "AccountGroupItemGroupAndGrowth";
    public bool HasItemGroup => ScopeType is "ItemGroup" or "AccountGroupItemGroupAndGrowth";
    public bool HasDaysThreshold => ScopeType is "AccountGroupAndDays";
    public bool HasGrowthPercent => ScopeType is "AccountGroupItemGroupAndGrowth";

    /// <summary>The badge's reading of ScopeType; an unknown scope is shown unchanged.</summary>
    public string Category => ScopeType switch
    {
        "AccountGroup"                   => "Account Group",
        "ItemGroup"                      => "Item Group",
        "AccountGroupAndDays"            => "Account Group & Inactivity Days",
        "AccountGroupItemGroupAndGrowth" => "Account Group, Item Group & Growth %",
        _                                => ScopeType
    };

    public ObservableCollection<PickerItem> AvailableAccountGroups { get; } = [];
    public ObservableCollection<PickerItem> AvailableItemGroups { get; } = [];

    [ObservableProperty] private PickerItem? _selectedAccountGroup;
    [ObservableProperty] private PickerItem? _selectedItemGroup;
    [ObservableProperty] private string _daysThresholdText = string.Empty;
    [ObservableProperty] private string _growthPercentText = string.Empty;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private bool _isSaved;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// Editing the fields does not refresh this summary, because only SaveAsync raises a change for
    /// it. For example, account group North with DaysThresholdText "90" reads "Group: North · &gt;
    /// 90 days".
    /// </summary>
    public string CurrentConfiguredSummary
    {
        get
        {
            var parts = new List<string>();
            if (HasAccountGroup && SelectedAccountGroup is not null) parts.Add($"Group: {SelectedAccountGroup.Name}");
            if (HasItemGroup && SelectedItemGroup is not null) parts.Add($"Item Group: {SelectedItemGroup.Name}");
            if (HasDaysThreshold && int.TryParse(DaysThresholdText, out var d) && d > 0) parts.Add($"> {d} days");
            if (HasGrowthPercent && decimal.TryParse(GrowthPercentText, out var g) && g > 0) parts.Add($"+{g}% growth");
            return parts.Count > 0 ? string.Join(" · ", parts) : "Using default";
        }
    }

    public ReportConfigItemViewModel(
        ReportConfigurationLineDto line,
        IEnumerable<PickerItem> accountGroups,
        IEnumerable<PickerItem> itemGroups,
        IElraTroClient client,
        Guid companyId)
    {
        _client = client;
        _companyId = companyId;

        ReportKey = line.ReportKey;
        DisplayName = line.DisplayName;
        ScopeType = line.ScopeType;
        DefaultDescription = line.DefaultDescription;
        DefaultDaysValue = line.DefaultDaysValue;
        DefaultGrowthValue = line.DefaultGrowthPercent;

        foreach (var g in accountGroups) AvailableAccountGroups.Add(g);
        foreach (var ig in itemGroups) AvailableItemGroups.Add(ig);

        // If the stored id is not in the supplied list, FirstOrDefault leaves the selection null.
        // The line then shows as default, and a later save sends null.
        if (line.AccountGroupId.HasValue)
            SelectedAccountGroup = AvailableAccountGroups.FirstOrDefault(g => g.Id == line.AccountGroupId.Value);
        if (line.ItemGroupId.HasValue)
            SelectedItemGroup = AvailableItemGroups.FirstOrDefault(ig => ig.Id == line.ItemGroupId.Value);

        if (line.DaysThreshold.HasValue) DaysThresholdText = line.DaysThreshold.Value.ToString();
        // The format "0.##" drops trailing zeros, so 12.50 becomes "12.5".
        if (line.GrowthPercent.HasValue) GrowthPercentText = line.GrowthPercent.Value.ToString("0.##");
    }

    [RelayCommand]
    public void SetDaysPreset(string days) => DaysThresholdText = days;

    [RelayCommand]
    public void SetGrowthPreset(string growth) => GrowthPercentText = growth;

    [RelayCommand]
    public async Task SaveAsync()
    {
        IsSaving = true;
        ErrorMessage = null;
        try
        {
            // Text such as "abc", "0" or "-5" becomes null here, so no threshold is sent. The
            // request takes the selections as they stand and does not check the scope flags.
            int? days = int.TryParse(DaysThresholdText, out var d) && d > 0 ? d : null;
            decimal? growth = decimal.TryParse(GrowthPercentText, out var g) && g > 0 ? g : null;

            var request = new UpsertReportConfigurationRequest(
                SelectedAccountGroup?.Id,
                SelectedItemGroup?.Id,
                days,
                growth);

            await _client.ReportConfigurations.UpsertReportConfigurationAsync(_companyId, ReportKey, request);
            // IsSaved is only ever set to true; nothing in this class sets it back to false.
            IsSaved = true;
            OnPropertyChanged(nameof(CurrentConfiguredSummary));
            ConfigurationSaved?.Invoke();
        }
        catch (Exception ex)
        {
            // On failure the exception text is shown instead, and ConfigurationSaved is not
            // raised.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    public async Task ResetToDefaultAsync()
    {
        // Every field is cleared before the save, so SaveAsync parses empty text to null and sends
        // an all-null request.
        SelectedAccountGroup = null;
        SelectedItemGroup = null;
        DaysThresholdText = string.Empty;
        GrowthPercentText = string.Empty;
        await SaveAsync();
    }

    /// <summary>
    /// Raised only after the upsert call completes without throwing.
    /// </summary>
    public event Action? ConfigurationSaved;
}
