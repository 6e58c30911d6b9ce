using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Inventory;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One stock item's re-order settings, shown as an editable row. <c>ReorderLevel</c>,
/// <c>MinimumStock</c> and <c>ReorderQuantity</c> are the values being typed; the
/// status is worked out from them as it stands, so the operater sees, while typing,
/// which items would end up below their minimum.
/// </summary>
public sealed partial class StockLevelRow : ObservableObject
{
    /// <summary>
    /// Kept as loaded so IsDirty can compare typed values against it; the edited values live in the
    /// three observable fields instead.
    /// </summary>
    private readonly StockLevelDto _saved;

    public StockLevelRow(StockLevelDto d)
    {
        _saved = d;
        _reorderLevel = d.ReorderLevel;
        _minimumStock = d.MinimumStock;
        _reorderQuantity = d.ReorderQuantity;
    }

    public Guid StockItemId => _saved.StockItemId;
    public string Name => _saved.Name;
    public string? PartNumber => _saved.PartNumber;
    public string? ItemGroupName => _saved.ItemGroupName;
    public string? UnitSymbol => _saved.UnitSymbol;

    /// <summary>What is actually on the shelf - live, not the typed values.</summary>
    public decimal CurrentStock => _saved.CurrentStock;

    /// <summary>
    /// Each level change re-raises Status, SuggestedOrder, IsDirty and Problem, so the row's
    /// derived columns refresh as the operator types.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Status), nameof(SuggestedOrder), nameof(IsDirty), nameof(Problem))]
    private decimal _reorderLevel;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Status), nameof(SuggestedOrder), nameof(IsDirty), nameof(Problem))]
    private decimal _minimumStock;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Status), nameof(SuggestedOrder), nameof(IsDirty), nameof(Problem))]
    private decimal _reorderQuantity;

    /// <summary>
    /// The status the levels mean right now - so it tracks what is being typed,
    /// not just what is saved. "Not set" means minimum stock is 0: no alert.
    /// </summary>
    public string Status => Problem != null ? "Check levels" : StockLevelRules.Status(CurrentStock, ReorderLevel, MinimumStock);

    /// <summary>How much would need ordering now, given the levels as typed.</summary>
    public decimal SuggestedOrder => StockLevelRules.SuggestedOrder(CurrentStock, ReorderLevel, MinimumStock, ReorderQuantity);

    /// <summary>
    /// Exact decimal equality: typing a value back to what was loaded clears the dirty state.
    /// </summary>
    public bool IsDirty => ReorderLevel != _saved.ReorderLevel
        || MinimumStock != _saved.MinimumStock
        || ReorderQuantity != _saved.ReorderQuantity;

    /// <summary>What is wrong with the typed levels, if anything - shown, and blocks save.</summary>
    public string? Problem
    {
        get
        {
            // Checked first, so a negative value always reports this message even if the minimum
            // is also above the reorder level.
            if (ReorderLevel < 0 || MinimumStock < 0 || ReorderQuantity < 0) return "Levels cannot be negative.";
            // Minimum would always trip while reorder says all is well, so refuse it here.
            if (ReorderLevel > 0 && MinimumStock > ReorderLevel)
                return "Minimum stock cannot be above the reorder level.";
            // A reorder level of 0 lets any minimum through, e.g. level 0 with minimum 5 passes.
            return null;
        }
    }

    public StockLevelUpdate ToUpdate() => new(StockItemId, ReorderLevel, MinimumStock, ReorderQuantity);
}

public partial class StockLevelsViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Falls back to Guid.Empty when no company is stored, which LoadAsync treats as "no company
    /// open".
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;
    private string Base => $"api/v1/companies/{CompanyId}/stock-items/stock-levels";

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;

    [ObservableProperty] private string? _search;
    [ObservableProperty] private string _group = "All groups";
    [ObservableProperty] private string _statusFilter = "All";
    [ObservableProperty] private string _summary = string.Empty;

    public ObservableCollection<StockLevelRow> Rows { get; } = [];
    public ObservableCollection<string> Groups { get; } = ["All groups"];
    public IReadOnlyList<string> Statuses { get; } = ["All", "Below minimum", "Reorder", "OK", "Not set"];

    /// <summary>
    /// Every loaded row; Rows is only the filtered view of this list, and counts and saves always
    /// work from here.
    /// </summary>
    private List<StockLevelRow> _all = [];

    public StockLevelsViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (CompanyId == Guid.Empty) { ErrorMessage = "Open a company first."; return; }
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var loaded = await ErpApi.GetAsync<List<StockLevelDto>>(_client.HttpClient, Base);
            _all = loaded.Select(d => new StockLevelRow(d)).ToList();
            // Any edit on a row recalculates the summary, so its counts and the unsaved-changes
            // count stay current while typing.
            foreach (var row in _all)
                row.PropertyChanged += (_, _) => Summarise();

            Groups.Clear();
            Groups.Add("All groups");
            // Blank group names are left out, and rows with no group only appear under "All
            // groups".
            foreach (var g in _all.Select(r => r.ItemGroupName).Where(g => !string.IsNullOrWhiteSpace(g)).Distinct().OrderBy(g => g))
                Groups.Add(g!);
            // If Group is already "All groups" no change fires, so Filter is called explicitly
            // below.
            Group = "All groups";

            Filter();
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    partial void OnSearchChanged(string? value) => Filter();
    partial void OnGroupChanged(string value) => Filter();
    partial void OnStatusFilterChanged(string value) => Filter();

    private void Filter()
    {
        var q = Search?.Trim();
        // Rows is rebuilt rather than updated, and the status filter is applied only here, so a
        // row whose status changes while typing stays visible until the next filter change.
        Rows.Clear();
        foreach (var r in _all.Where(r =>
                     (string.IsNullOrEmpty(q) || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                                              || (r.PartNumber ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
                     && (Group == "All groups" || r.ItemGroupName == Group)
                     && (StatusFilter == "All" || r.Status == StatusFilter)))
            Rows.Add(r);
        Summarise();
    }

    private void Summarise()
    {
        var changed = _all.Count(r => r.IsDirty);
        Summary = $"{_all.Count(r => r.Status == "Below minimum")} below minimum · "
                  + $"{_all.Count(r => r.Status == "Reorder")} to reorder · "
                  + $"{_all.Count(r => r.Status == "Not set")} not set"
                  + (changed > 0 ? $" · {changed} changed, not saved" : "");
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        // Only changed rows are checked and sent; unchanged rows with problems do not block a
        // save.
        var dirty = _all.Where(r => r.IsDirty).ToList();
        if (dirty.Count == 0) { StatusMessage = "Nothing changed."; return; }

        var bad = dirty.FirstOrDefault(r => r.Problem != null);
        // Stops at the first invalid row and sends nothing, so a save is all or none from this
        // side.
        if (bad != null) { ErrorMessage = $"{bad.Name}: {bad.Problem}"; return; }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // One request for everything changed, not one per item.
            await ErpApi.PutAsync<int>(_client.HttpClient, Base, dirty.Select(r => r.ToUpdate()).ToList());
            StatusMessage = $"Stock levels of {dirty.Count} item(s) saved.";
            // Cleared before reloading because LoadAsync sets and clears the flag itself.
            IsLoading = false;
            // Reloading rebuilds every row from the server, so IsDirty is false again; a reload
            // failure shows in ErrorMessage after the save message.
            await LoadAsync();   // pick up what was saved
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    public Task UndoAsync() => LoadAsync();   // nothing is saved until Save, so reloading undoes everything typed
}
