/*
 * Backs a two-tab price-slab screen for the active company: a grid of stock items with one
 * editable rate column per slab, and a list that maps customers to the slab they buy at. The full
 * set of rows lives in _allRows, and Filter copies the visible subset into Rows. Each row's Cells
 * list is kept index-parallel to Slabs, so every add, rename, remove or import of a slab changes
 * both together and then raises ColumnsChanged. Edits, renames and imports stay in memory until
 * SaveMatrixAsync posts the whole matrix and reloads it. Customer assignments load lazily and save
 * one at a time or in bulk from a reviewed sheet.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Core.Masters;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.PriceLists.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>Price Slabs screen: a row per stock item, one editable rate column per slab. The Matrix tab loads /
/// renames / adds / edits / adjusts columns / saves; Customer Assignments tab maps each customer to the slab they
/// buy at.</summary>
public partial class PriceListMatrixViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies both the typed API clients and the raw HttpClient that the price-list endpoints are
    /// called through.
    /// </summary>
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Sentinel id for the "+ New price list" picker entry and for a loaded list the server has not
    /// saved yet; it is Guid.Empty, so a server reply with an empty id maps onto the same value.
    /// </summary>
    private static readonly Guid NewListId = Guid.Empty;

    public PriceListMatrixViewModel(IElraTroClient client, ISettingsStore settings)
    { _client = client; _settings = settings; }

    /// <summary>
    /// Read from settings on every access rather than cached. When no company is set it yields
    /// Guid.Empty, and most commands return early on that value.
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;
    /// <summary>
    /// Every price-list endpoint hangs off this company-scoped route, so it follows the active
    /// company each time it is read.
    /// </summary>
    private string Base => $"api/v1/companies/{CompanyId}/pricelists";
    private HttpClient Http => _client.HttpClient;

    /// <summary>Requests the hosting window to close.</summary>
    public event Action? RequestClose;

    /// <summary>Raised whenever the matrix gains or loses slab columns, so the host can rebuild its column display.</summary>
    public event Action? ColumnsChanged;

    // ---------------------------------------------------------------- Matrix

    [ObservableProperty] private int _selectedTab;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isDirty;

    /// <summary>Selected price list. Changing it loads that list's matrix.</summary>
    [ObservableProperty] private PickerItem? _selectedPriceList;
    public ObservableCollection<PickerItem> PriceLists { get; } = new();
    [ObservableProperty] private string _listName = string.Empty;
    [ObservableProperty] private DateTime? _startDate;
    [ObservableProperty] private DateTime? _endDate;

    /// <summary>
    /// Slab names in column order; index i here is index i of every row's Cells, and the rename,
    /// remove, adjust and save code all rely on that.
    /// </summary>
    public ObservableCollection<string> Slabs { get; } = new();
    [ObservableProperty] private string? _selectedSlab;
    [ObservableProperty] private string _newSlabName = string.Empty;
    [ObservableProperty] private string _renameSlabTo = string.Empty;

    /// <summary>Old name to new name, for the slabs renamed since the last save - so their customer assignments
    /// follow them instead of being orphaned.</summary>
    private readonly Dictionary<string, string> _renames = new(StringComparer.OrdinalIgnoreCase);

    partial void OnSelectedTabChanged(int value)
    {
        // Tab 1 loads assignments lazily the first time it is opened, and again after a matrix
        // save empties _allAssignments.
        if (value == 1 && _allAssignments.Count == 0) _ = LoadAssignmentsAsync();
    }

    partial void OnSelectedPriceListChanged(PickerItem? value)
    {
        // Loads only when the pick differs from the loaded list. Before anything is loaded the
        // comparison is against NewListId, so picking "+ New price list" at that point triggers no
        // load; a new-list pick is passed on as null.
        if (value != null && value.Id != (_loadedListId ?? NewListId))
            _ = LoadMatrixAsync(value.Id == NewListId ? null : value.Id);
    }

    /// <summary>
    /// Any list-name edit counts as unsaved; LoadMatrixAsync writes the backing field directly so
    /// that a load does not trip this.
    /// </summary>
    partial void OnListNameChanged(string value) => IsDirty = true;

    partial void OnStartDateChanged(DateTime? value)
    {
        IsDirty = true;
        // The status pill depends on both dates, so it is refreshed alongside the dirty flag.
        OnPropertyChanged(nameof(MatrixStatus));
    }

    partial void OnEndDateChanged(DateTime? value)
    {
        IsDirty = true;
        OnPropertyChanged(nameof(MatrixStatus));
    }

    /// <summary>
    /// Prefills the rename box with the slab just picked, or clears it when the selection goes
    /// away.
    /// </summary>
    partial void OnSelectedSlabChanged(string? value) => RenameSlabTo = value ?? string.Empty;

    /// <summary>Loads the company's stock item groups for the filter, then the price lists and the first list's matrix.</summary>
    public async Task InitializeAsync()
    {
        // Nothing below can run without a company, because every route is scoped by CompanyId.
        if (CompanyId == Guid.Empty) { ErrorMessage = "Select a company first (Companies > Companies)."; return; }
        try
        {
            var groups = await _client.Inventory.GetItemGroupsAsync(CompanyId);
            // Keeps only id and parent of each group, which is all GroupAndDescendants needs to
            // walk the tree.
            _groups = groups.Select(g => new StockItemGroupLite(g.Id, g.ParentGroupId)).ToList();

            ItemGroups.Clear();
            ItemGroups.Add(new PickerItem(Guid.Empty, "(All groups)"));
            foreach (var g in groups.OrderBy(g => g.Name))
                ItemGroups.Add(new PickerItem(g.Id, g.Name));

            // Sets the backing field and raises the change by hand, so OnGroupFilterChanged does
            // not run Filter before any rows exist.
            _groupFilter = ItemGroups[0];
            OnPropertyChanged(nameof(GroupFilter));
        }
        catch
        {
        }
        // Any failure while loading groups is swallowed above, so the lists and matrix still load,
        // just without a group filter.
        await LoadListsAsync();
        // Opens the first saved list. When there is none, null asks the server for its default
        // matrix.
        await LoadMatrixAsync(PriceLists.FirstOrDefault(p => p.Id != NewListId)?.Id);
    }

    /// <summary>Rename the selected slab to <see cref="RenameSlabTo"/>.</summary>
    [RelayCommand]
    public void RenameSlab()
    {
        var old = SelectedSlab;
        // Surrounding spaces are trimmed, so "  Dealer " is stored as "Dealer".
        var name = RenameSlabTo?.Trim() ?? string.Empty;
        if (old == null) { ErrorMessage = "Pick the slab to rename."; return; }
        // An empty name or an identical name changes nothing. A change of case only, such as "slab
        // a" to "Slab A", passes, because the duplicate check below skips the slab being renamed.
        if (name.Length == 0 || name.Equals(old, StringComparison.Ordinal)) return;
        // Names must stay distinct ignoring case, because ToRowRequest builds a case-insensitive
        // dictionary keyed by slab.
        if (Slabs.Any(s => !s.Equals(old, StringComparison.OrdinalIgnoreCase) && s.Equals(name, StringComparison.OrdinalIgnoreCase)))
        { ErrorMessage = $"There is already a slab called {name}."; return; }

        ErrorMessage = null;
        var index = Slabs.IndexOf(old);
        Slabs[index] = name;

        // Record old -> new (keyed by the name the slab had at the last save) so customers on it follow the rename.
        var originalName = _renames.FirstOrDefault(kv => kv.Value.Equals(old, StringComparison.OrdinalIgnoreCase)).Key ?? old;
        _renames[originalName] = name;

        // Replace each cell in place so it carries the new slab name.
        foreach (var row in _allRows)
        {
            // The column index found in Slabs addresses the same column in every row, because
            // Cells mirrors Slabs.
            var cell = row.Cells[index];
            // Builds a new cell that carries the new slab name with the old rate and auto flag,
            // and gives it its own handler so later edits to it still mark the screen dirty.
            var replacement = new SlabCell { Slab = name, Rate = cell.Rate, IsAuto = cell.IsAuto };
            replacement.PropertyChanged += (_, _) => IsDirty = true;
            row.Cells[index] = replacement;
        }

        SelectedSlab = name;
        IsDirty = true;
        // The host rebuilds its columns, since the header text has changed.
        ColumnsChanged?.Invoke();
        StatusMessage = $"Renamed {old} to {name}. Customers on {old} move to {name} when you save.";
    }

    /// <summary>Add a slab. It starts at each item's base rate; type values into the new column to differentiate.</summary>
    [RelayCommand]
    public void AddSlab()
    {
        var name = NewSlabName?.Trim() ?? string.Empty;
        if (name.Length == 0) { ErrorMessage = "Type a name for the new slab (e.g. Dealer, Wholesale, Slab B)."; return; }
        // Compared ignoring case, so "dealer" is refused when "Dealer" exists.
        if (Slabs.Contains(name, StringComparer.OrdinalIgnoreCase))
        { ErrorMessage = $"There is already a slab called {name}."; return; }
        ErrorMessage = null; Slabs.Add(name);
        foreach (var row in _allRows)
        {
            // A new column starts at each item's base rate and is flagged auto, matching how a
            // load treats a slab with no stored rate.
            var cell = new SlabCell { Slab = name, Rate = row.BaseRate, IsAuto = true };
            cell.PropertyChanged += (_, _) => IsDirty = true;
            row.Cells.Add(cell);
        }
        NewSlabName = string.Empty; IsDirty = true;
        ColumnsChanged?.Invoke();
        StatusMessage = $"Added slab {name} at each item's base rate.";
    }

    /// <summary>Remove the selected slab and its rates.</summary>
    [RelayCommand]
    public void RemoveSlab()
    {
        var name = SelectedSlab;
        if (name == null) { ErrorMessage = "Pick the slab to remove."; return; }
        // Slabs and every row's Cells are shortened at the same index, which keeps them aligned.
        var idx = Slabs.IndexOf(name); if (idx < 0) return;
        Slabs.RemoveAt(idx);
        foreach (var row in _allRows) row.Cells.RemoveAt(idx);
        SelectedSlab = null;
        IsDirty = true;
        ColumnsChanged?.Invoke();
        StatusMessage = $"Removed slab {name}. Save to make it permanent.";
    }

    /// <summary>% adjustment applied to <em>every</em> item for the selected slab, on top of its base rate.</summary>
    [ObservableProperty] private decimal _adjustPercent;

    /// <summary>Applies <see cref="AdjustPercent"/> to every item's rate for the selected slab, relative to its current base rate.</summary>
    [RelayCommand]
    public void ApplyPercent()
    {
        var slab = SelectedSlab;
        if (slab == null) { ErrorMessage = "Pick the slab to adjust."; return; }
        // The floor of -100 keeps the factor at zero or above, so -100 sets every rate to 0.
        if (AdjustPercent < -100m || AdjustPercent > 500m) { ErrorMessage = "Use a percentage between -100 and 500."; return; }

        // The index is looked up by exact text from the current selection, which is one of the
        // names held in Slabs.
        var idx = Slabs.IndexOf(slab);
        // Only rows on screen (Rows) change, so a search, group or favourites filter limits the
        // adjustment. Example: base 99.99 at +12.5 gives 99.99 × 1.125 = 112.48875, rounded away
        // from zero to 112.49.
        foreach (var row in Rows)
            row.Cells[idx].Rate = Math.Max(0m, Math.Round(row.BaseRate * (1 + AdjustPercent / 100m), 2, MidpointRounding.AwayFromZero));

        IsDirty = true;
        ColumnsChanged?.Invoke();
        StatusMessage = $"{slab} set to base rate {(AdjustPercent >= 0 ? "+" : "")}{AdjustPercent:0.##}% for {Rows.Count} item(s) on screen.";
    }

    [RelayCommand]
    public async Task SaveMatrixAsync()
    {
        // When BranchMasters.FromHq is set, saving stops here and its Message is shown instead.
        if (BranchMasters.FromHq) { ErrorMessage = BranchMasters.Message; return; }
        if (CompanyId == Guid.Empty) return;
        // A matrix with no slab columns is refused before any request is built.
        if (Slabs.Count == 0) { ErrorMessage = "Add at least one slab before saving."; return; }
        if (StartDate.HasValue && EndDate.HasValue && EndDate.Value < StartDate.Value)
        { ErrorMessage = "'Valid until' is before 'Valid from'."; return; }

        IsLoading = true; ErrorMessage = null;
        try
        {
            // A blank name is sent as the default list name shown below.
            var request = new SavePriceListMatrixRequest(
                string.IsNullOrWhiteSpace(ListName) ? "Standard B2B Slabs Matrix" : ListName.Trim(),
                StartDate, EndDate, true,
                Slabs.ToList(),
                _allRows.Select(ToRowRequest).ToList(),
                // Slabs the user renamed since the last save, so their customer assignments follow them.
                _renames.Count > 0 ? new Dictionary<string, string>(_renames) : null);
            // A loaded saved list is updated through its id; an unsaved new list posts without an
            // id.
            var url = _loadedListId is Guid lid && lid != NewListId
                ? $"{Base}/matrix?priceListId={_loadedListId}" : $"{Base}/matrix";
            var result = await ErpApi.PostAsync<PriceListDto>(Http, url, request);
            IsDirty = false;
            await LoadListsAsync();
            // With _loadedListId cleared, the reload below uses the id returned by the save. If
            // the reply carries no id, the fallback is null, which loads the server's default
            // matrix.
            _loadedListId = null;
            await LoadMatrixAsync(result?.Id ?? _loadedListId);
            StatusMessage = $"Saved {request.Name}: {request.Rows.Count} items x {Slabs.Count} slab(s).";
            // Emptying the cache makes OnSelectedTabChanged reload assignments, so renamed or new
            // list names show there.
            _allAssignments.Clear(); // force reload with fresh list names next time the tab opens
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Pairs each slab with the cell at the same index and clamps negatives to 0. ToDictionary
    /// throws on a repeated key, so slab names must stay distinct ignoring case, which AddSlab,
    /// RenameSlab and the import check before adding a name.
    /// </summary>
    private SavePriceListMatrixRowRequest ToRowRequest(PriceMatrixRow r) =>
        new(r.StockItemId,
            Slabs.Select((s, i) => (Slab: s, Rate: r.Cells[i].Rate))
                 .ToDictionary(x => x.Slab, x => Math.Max(0m, x.Rate), StringComparer.OrdinalIgnoreCase));

    private async Task LoadListsAsync()
    {
        var all = await ErpApi.GetAsync<List<PriceListDto>>(Http, Base);
        PriceLists.Clear();
        // Active lists come first, then by name; each label shows its item count.
        foreach (var p in all!.OrderByDescending(p => p.IsActive).ThenBy(p => p.Name))
            PriceLists.Add(new PickerItem(p.Id, $"{p.Name} ({p.ItemCount} items)"));
        // The new-list entry always goes last, which the LastOrDefault fallback in LoadMatrixAsync
        // relies on.
        PriceLists.Add(new PickerItem(NewListId, "+ New price list"));
    }

    /// <summary>
    /// The id of the list now in the grid, or NewListId for an unsaved new one.
    /// LoadAssignSlabsAsync and both assignment imports compare against it.
    /// </summary>
    private Guid? _loadedListId;

    [RelayCommand]
    public async Task LoadMatrixAsync(Guid? priceListId)
    {
        if (CompanyId == Guid.Empty) return;
        IsLoading = true; ErrorMessage = null;
        try
        {
            PriceListMatrixResponse? res;
            // Builds a blank list only when the user picked "+ New price list" and at least one
            // saved list exists. A null id otherwise fetches the server's default matrix.
            if (priceListId is null && PriceLists.Any(p => p.Id != NewListId) && SelectedPriceList?.Id == NewListId)
            {
                // A new list starts from the standard grid's items, with one slab and no rates.
                var standard = await ErpApi.GetAsync<PriceListMatrixResponse>(Http, $"{Base}/matrix");
                // Keeps the standard grid's items but strips every rate, so each cell falls back
                // to the base rate and is marked auto below.
                var fresh = standard! with
                {
                    PriceListId = Guid.Empty,
                    Name = "New Price List",
                    Slabs = new List<string> { "Slab A" },
                    StartDate = DateTime.Today,
                    EndDate = null,
                    Rows = standard.Rows.Select(r => r with
                    {
                        SlabRates = new Dictionary<string, decimal>(),
                        AutoCalculatedSlabs = new List<string>()
                    }).ToList()
                };
                res = fresh;
            }
            else
            {
                var url = priceListId is null ? $"{Base}/matrix" : $"{Base}/matrix?priceListId={priceListId}";
                res = await ErpApi.GetAsync<PriceListMatrixResponse>(Http, url);
            }

            // After this line _loadedListId is set even for an unsaved matrix, because an empty
            // server id becomes NewListId.
            _loadedListId = res!.PriceListId == Guid.Empty ? NewListId : res.PriceListId;
            // A fresh load drops the previous import's highlights and turns the 'Updated items
            // only' view off.
            _importedItems = null;
            _updatedOnly = false;
            OnPropertyChanged(nameof(UpdatedOnly));
            OnPropertyChanged(nameof(HasImportedItems));
            // Pending renames belong to the matrix being replaced, so they are dropped.
            _renames.Clear();
            Slabs.Clear();
            foreach (var s in res.Slabs) Slabs.Add(s);

            _allRows.Clear();
            // Keeps the first row per stock item, so the server cannot produce duplicate rows,
            // then orders by group and then by name.
            foreach (var it in res.Rows.GroupBy(r => r.StockItemId).Select(g => g.First()).OrderBy(r => r.GroupName).ThenBy(r => r.Name))
            {
                var row = new PriceMatrixRow
                {
                    StockItemId = it.StockItemId,
                    Name = it.Name,
                    Sku = it.Sku ?? string.Empty,
                    GroupName = it.GroupName ?? string.Empty,
                    ItemGroupId = it.ItemGroupId,
                    Unit = it.UnitSymbol ?? string.Empty,
                    BaseRate = it.BaseRate,
                    CurrentStock = it.CurrentStockQty,
                    IsFavorite = it.IsFavorite
                };
                foreach (var slab in res.Slabs)
                {
                    // Rates are matched to slabs ignoring case, so a stored "slab a" fills the
                    // "Slab A" column.
                    var existing = it.SlabRates.FirstOrDefault(kv => kv.Key.Equals(slab, StringComparison.OrdinalIgnoreCase));
                    // KeyValuePair is a struct, so a missing slab comes back with a null key, and
                    // the key is what this test checks.
                    var hasRate = existing.Key != null;
                    var cell = new SlabCell
                    {
                        Slab = slab,
                        Rate = hasRate ? existing.Value : it.BaseRate,
                        // A cell with no stored rate falls back to the base rate, so mark it auto.
                        IsAuto = !hasRate || it.AutoCalculatedSlabs.Contains(slab, StringComparer.OrdinalIgnoreCase)
                    };
                    // Any rate edit in a loaded cell marks the screen unsaved.
                    cell.PropertyChanged += (_, _) => IsDirty = true;
                    row.Cells.Add(cell);
                }
                _allRows.Add(row);
            }

            // The backing fields are written directly so the change handlers do not mark a
            // just-loaded list dirty; the notifications are raised by hand below.
            _listName = res.Name;
            _startDate = res.StartDate;
            _endDate = res.EndDate;
            OnPropertyChanged(nameof(ListName)); OnPropertyChanged(nameof(StartDate)); OnPropertyChanged(nameof(EndDate));
            OnPropertyChanged(nameof(MatrixStatus));
            // Set through the field so OnSelectedPriceListChanged cannot start a second load. If
            // the id is not in the list, the last entry, "+ New price list", is selected.
            _selectedPriceList = PriceLists.FirstOrDefault(p => p.Id == _loadedListId) ?? PriceLists.LastOrDefault();
            OnPropertyChanged(nameof(SelectedPriceList));
            Filter();
            ColumnsChanged?.Invoke();
            // An unsaved new list counts as dirty at once, since it exists only on screen.
            IsDirty = _loadedListId == NewListId;
            StatusMessage = $"{_allRows.Count} items · {Slabs.Count} slab(s). Type a rate in any slab cell, then Save Matrix.";
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    /// <summary>Status pill shown over the screen: Active / Upcoming / Expired off the validity dates.</summary>
    public string MatrixStatus
    {
        get
        {
            // Expiry is checked first and uses strict less-than, so a list ending today is still
            // Active, and one with both dates in the wrong order reads Expired.
            if (EndDate.HasValue && EndDate.Value.Date < DateTime.Today) return "Expired";
            if (StartDate.HasValue && StartDate.Value.Date > DateTime.Today) return "Upcoming";
            return "Active";
        }
    }

    public ObservableCollection<PriceMatrixRow> Rows { get; } = new();
    /// <summary>
    /// All rows of the loaded matrix. Rows holds only the subset that passes Filter, so the
    /// commands that save, export or add columns work over this list.
    /// </summary>
    private readonly List<PriceMatrixRow> _allRows = new();

    public ObservableCollection<PickerItem> ItemGroups { get; } = new();
    [ObservableProperty] private PickerItem? _groupFilter;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _favoritesOnly;

    /// <summary>A group together with every group nested under it - filtering on a parent group takes its sub-groups' items with it.</summary>
    private HashSet<Guid> GroupAndDescendants(Guid root)
    {
        // Repeats passes until one adds nothing. With groups A, B under A and C under B, root A
        // gathers B and C in whatever order the groups are listed; the loop ends because the set
        // only grows and is bounded by the group count.
        var set = new HashSet<Guid> { root };
        var grew = true;
        while (grew)
        {
            grew = false;
            foreach (var g in _groups)
                if (g.ParentId is Guid p && set.Contains(p) && set.Add(g.Id)) grew = true;
        }
        return set;
    }

    // Just the fields the group hierarchy needs.
    private List<StockItemGroupLite> _groups = new();

    private sealed record StockItemGroupLite(Guid Id, Guid? ParentId);

    private void Filter()
    {
        var q = SearchText?.Trim() ?? string.Empty;
        // The "(All groups)" entry has Guid.Empty and means no group filter.
        var groupSet = GroupFilter is { Id: var g } && g != Guid.Empty ? GroupAndDescendants(g) : null;
        Rows.Clear();
        foreach (var r in _allRows)
        {
            // While a group filter is on, items with no group are hidden.
            if (groupSet != null && (r.ItemGroupId is not Guid gid || !groupSet.Contains(gid))) continue;
            if (FavoritesOnly && !r.IsFavorite) continue;
            if (!PassesImportFilter(r)) continue;
            // Search text matches the name, SKU or group name ignoring case; a row needs only one
            // hit.
            if (q.Length > 0 && !r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                && !r.Sku.Contains(q, StringComparison.OrdinalIgnoreCase)
                && !r.GroupName.Contains(q, StringComparison.OrdinalIgnoreCase)) continue;
            Rows.Add(r);
        }
    }

    partial void OnSearchTextChanged(string value) => Filter();
    partial void OnGroupFilterChanged(PickerItem? value) => Filter();
    partial void OnFavoritesOnlyChanged(bool value) => Filter();

    // ---------------------------------------------------------------- Customer assignments

    [ObservableProperty] private PriceAssignmentRow? _selectedAssignment;
    public ObservableCollection<PriceAssignmentRow> Assignments { get; } = new();
    public ObservableCollection<PickerItem> Customers { get; } = new();

    [ObservableProperty] private PickerItem? _assignCustomer;
    [ObservableProperty] private PickerItem? _assignPriceList;
    [ObservableProperty] private string? _assignSlab;
    public ObservableCollection<string> AssignSlabs { get; } = new();
    [ObservableProperty] private DateTime? _assignFrom = DateTime.Today;
    [ObservableProperty] private DateTime? _assignTo;
    [ObservableProperty] private bool _assignActive = true;

    [ObservableProperty] private string _assignmentSearch = string.Empty;
    private List<PriceAssignmentRow> _allAssignments = new();

    [RelayCommand]
    public async Task LoadAssignmentsAsync()
    {
        if (CompanyId == Guid.Empty) return;
        IsLoading = true; ErrorMessage = null;
        try
        {
            // Customers load once and are reused on later refreshes.
            if (Customers.Count == 0) await LoadCustomersAsync();

            var rows = await ErpApi.GetAsync<List<CustomerPriceListAssignmentDto>>(Http, $"{Base}/assignments");
            // Rows with no list name are shown as "(current list)", and the list is sorted by
            // customer name.
            _allAssignments = rows!
                .Select(a => new PriceAssignmentRow(a.Id, a.LedgerId, a.CustomerName, a.CustomerGstin, a.PriceListId, a.PriceListName ?? "(current list)", a.SlabName, a.StartDate, a.EndDate, a.IsActive))
                .OrderBy(a => a.Customer).ToList();
            FilterAssignments();

            // Defaults the assignment's price list to the list in the grid when none is chosen;
            // failing that, to the first saved list, and otherwise leaves the choice as it is.
            if (AssignPriceList == null && PriceLists.FirstOrDefault(p => p.Id == _loadedListId) is { } current)
                AssignPriceList = current;
            else AssignPriceList ??= PriceLists.FirstOrDefault(p => p.Id != NewListId);

            StatusMessage = $"{_allAssignments.Count} customer assignment(s).";
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    private async Task LoadCustomersAsync()
    {
        // Every sundry debtor, including everything under it (Local Customers, Export
        // Customers, anything added since).
        var groups = await _client.AccountGroups.GetAllAsync(CompanyId);
        // Debtor roots are account groups whose name contains "Sundry Debtor" ignoring case; the
        // loop below adds every group nested under them, the same way GroupAndDescendants does.
        var debtorRoots = groups.Where(g => g.Name.Contains("Sundry Debtor", StringComparison.OrdinalIgnoreCase))
                                .Select(g => g.Id).ToHashSet();
        var added = true;
        while (added)
        {
            added = false;
            foreach (var g in groups)
                if (g.ParentGroupId is { } p && debtorRoots.Contains(p) && debtorRoots.Add(g.Id)) added = true;
        }

        // Fetches up to 100000 ledgers in one page.
        var ledgers = await _client.Ledgers.GetAllAsync(CompanyId, 1, 100000, null);
        Customers.Clear();
        // Only active ledgers are kept. If no group matched the debtor name, every active ledger
        // is offered.
        foreach (var l in ledgers.Items.Where(l => l.IsActive && (debtorRoots.Count == 0 || debtorRoots.Contains(l.AccountGroupId))))
            Customers.Add(new PickerItem(l.Id, l.Name));
        // The picker is refilled in name order once the filtering is done.
        var sorted = Customers.OrderBy(c => c.Name).ToList(); Customers.Clear(); foreach (var c in sorted) Customers.Add(c);
    }

    /// <summary>Slabs the chosen single price list carries - the chosen list's own matrix if it is the one just
    /// loaded into the grid, otherwise fetched from the backend.</summary>
    private async Task LoadAssignSlabsAsync(PickerItem? list)
    {
        AssignSlabs.Clear();
        // Nothing is loaded for the new-list entry, which has no saved slabs.
        if (list == null || list.Id == NewListId || CompanyId == Guid.Empty) return;
        try
        {
            // The list in the grid uses the on-screen slabs, which include unsaved additions and
            // renames.
            if (list.Id == _loadedListId) { foreach (var s in Slabs) AssignSlabs.Add(s); }
            else
            {
                // Other lists are found by fetching every price list and taking the slabs of the
                // one with a matching id; an unknown id leaves the choice empty.
                var all = await ErpApi.GetAsync<List<PriceListDto>>(Http, Base);
                var full = all!.FirstOrDefault(p => p.Id == list.Id);
                foreach (var s in full?.Slabs ?? new List<string>()) AssignSlabs.Add(s);
            }
            // Keeps the current slab if this list has it (exact text), otherwise takes the first
            // slab, or null when the list has none.
            if (AssignSlab == null || !AssignSlabs.Contains(AssignSlab)) AssignSlab = AssignSlabs.FirstOrDefault();
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
    }

    private void FilterAssignments()
    {
        var q = AssignmentSearch?.Trim() ?? string.Empty;
        Assignments.Clear();
        // An empty search shows all rows; otherwise the customer, slab or GSTIN must contain the
        // text, ignoring case, and a missing GSTIN is treated as empty.
        foreach (var a in _allAssignments.Where(a => q.Length == 0
            || a.Customer.Contains(q, StringComparison.OrdinalIgnoreCase) || a.Slab.Contains(q, StringComparison.OrdinalIgnoreCase)
            || (a.Gstin ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))) Assignments.Add(a);
    }

    partial void OnAssignmentSearchChanged(string value) => FilterAssignments();

    partial void OnSelectedAssignmentChanged(PriceAssignmentRow? value)
    {
        if (value == null) return;
        // If the ledger is not among the loaded customers, a picker entry is built from the
        // assignment so the form still shows it.
        AssignCustomer = Customers.FirstOrDefault(c => c.Id == value.LedgerId) ?? new PickerItem(value.LedgerId, value.Customer);
        // Setting the list starts LoadAssignSlabsAsync, which keeps the slab set just below only
        // if that list carries it.
        AssignPriceList = PriceLists.FirstOrDefault(p => p.Id == value.PriceListId) ?? AssignPriceList;
        AssignSlab = value.Slab;
        AssignFrom = value.From; AssignTo = value.To; AssignActive = value.IsActive;
    }

    partial void OnAssignPriceListChanged(PickerItem? value) => _ = LoadAssignSlabsAsync(value);

    [RelayCommand]
    public void NewAssignment()
    {
        // Clearing the selection makes the next save create an assignment rather than update one;
        // the chosen list and slab are kept.
        SelectedAssignment = null;
        AssignCustomer = null; AssignFrom = DateTime.Today; AssignTo = null; AssignActive = true;
    }

    [RelayCommand]
    public async Task SaveAssignmentAsync()
    {
        if (CompanyId == Guid.Empty) return;
        if (AssignCustomer == null) { ErrorMessage = "Choose the customer."; return; }
        if (string.IsNullOrWhiteSpace(AssignSlab)) { ErrorMessage = "Choose the slab the customer buys at."; return; }
        // Either date may be empty; the order is only checked when both are present.
        if (AssignFrom.HasValue && AssignTo.HasValue && AssignTo < AssignFrom)
        { ErrorMessage = "'Applicable to' is before 'Applicable from'."; return; }

        IsLoading = true; ErrorMessage = null;
        try
        {
            var editing = SelectedAssignment;
            var request = new AssignCustomerPriceListRequest(AssignCustomer.Id, AssignSlab,
                AssignFrom, AssignTo, AssignPriceList?.Id is { } lid && lid != NewListId ? lid : null, AssignActive);
            await ErpApi.PostAsync<CustomerPriceListAssignmentDto>(Http,
                editing is not null ? $"{Base}/assignments?assignmentId={editing.Id}" : $"{Base}/assignments", request);
            StatusMessage = AssignCustomer.Name + " now buys at " + AssignSlab + ".";
            // Reloads from the server so the grid shows what was stored, then resets the form.
            await LoadAssignmentsAsync();
            NewAssignment();
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    public async Task DeleteAssignmentAsync()
    {
        var picked = SelectedAssignment;
        if (picked == null || CompanyId == Guid.Empty) { StatusMessage = "Select an assignment first."; return; }
        try
        {
            // Deletes by the assignment's id. This path does not set IsLoading.
            await ErpApi.DeleteAsync(Http, $"{Base}/assignments/{picked.Id}");
            StatusMessage = "Removed " + picked.Customer + "'s slab assignment.";
            await LoadAssignmentsAsync();
            NewAssignment();
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
    }

    // ---------------------------------------------------------------- Import

    /// <summary>Reads a sheet with Item Name / SKU and one column per slab into the matrix on screen. Slab columns
    /// the list does not have yet are added; changed rates are marked and shown with 'Updated items only'. Nothing
    /// is saved until Save Matrix.</summary>
    [RelayCommand]
    public async Task ImportMatrixAsync()
    {
        // Sheet rows are matched against the loaded items, so a load is needed first.
        if (_allRows.Count == 0) { ErrorMessage = "Load or create a price list first, then import its rates."; return; }

        var path = await FileDialogs.OpenAsync("Import price slabs matrix (Item Name / SKU + one column per slab)", "Excel or CSV", new[] { "xlsx", "csv" });
        if (path == null) return;
        ErrorMessage = null;

        try
        {
            // Each loaded item's id, SKU and name are passed so PriceSlabSheets can match sheet
            // rows by code or by name.
            var imported = PriceSlabSheets.ImportMatrix(SheetIo.Read(path),
                _allRows.Select(r => new SlabItem(r.StockItemId, r.Sku, r.Name)));

            var addedSlabs = new List<string>();
            // The filter checks Slabs as it grows, so one name repeated in the sheet with
            // different case is added only once. A new column is filled like AddSlab: base rate,
            // auto.
            foreach (var slab in imported.Slabs.Where(s => !Slabs.Contains(s, StringComparer.OrdinalIgnoreCase)))
            {
                Slabs.Add(slab);
                foreach (var row in _allRows)
                {
                    var cell = new SlabCell { Slab = slab, Rate = row.BaseRate, IsAuto = true };
                    cell.PropertyChanged += (_, _) => IsDirty = true;
                    row.Cells.Add(cell);
                }
                addedSlabs.Add(slab);
            }

            var changed = new HashSet<Guid>();
            foreach (var row in _allRows)
            {
                if (!imported.Rates.TryGetValue(row.StockItemId, out var rates)) continue;
                foreach (var (slab, rate) in rates)
                {
                    // Columns are found ignoring case, so a sheet header "slab a" writes into
                    // "Slab A".
                    var idx = Slabs.ToList().FindIndex(s => s.Equals(slab, StringComparison.OrdinalIgnoreCase));
                    // Only rates that actually differ count, so re-importing an unchanged export
                    // marks no items.
                    if (idx >= 0 && row.Cells[idx].Rate != rate)
                    {
                        row.Cells[idx].Rate = rate;
                        changed.Add(row.StockItemId);
                    }
                }
            }

            // Records which items the import changed; these drive the 'Updated items only' view.
            _importedItems = changed;
            OnPropertyChanged(nameof(HasImportedItems));
            if (changed.Count > 0 || addedSlabs.Count > 0) IsDirty = true;
            // Turning the view on runs Filter through OnUpdatedOnlyChanged; the Filter call below
            // covers the case where the value did not change.
            UpdatedOnly = changed.Count > 0;
            ColumnsChanged?.Invoke();
            Filter();

            var notFound = imported.Unmatched.Count;
            // At most five unmatched names are listed. With 8 unmatched, five are shown followed
            // by "and 3 more".
            StatusMessage = $"Imported {System.IO.Path.GetFileName(path)}: {imported.Matched} of {imported.RowsRead} rows matched, {changed.Count} item(s) changed"
                + (addedSlabs.Count > 0 ? ", new slab(s) " + string.Join(", ", addedSlabs) : "")
                + (notFound > 0 ? ". Not found: " + string.Join(", ", imported.Unmatched.Take(5)) + (notFound > 5 ? $" and {notFound - 5} more" : "") : "")
                + ". Check the rates, then Save Matrix."
                + (imported.Notes.Count > 0 ? " Note: " + string.Join(" ", imported.Notes) : "");
            // A sheet with no matching rows is reported as an error too, on top of the status
            // line.
            if (imported.Matched == 0)
                ErrorMessage = "None of the rows matched an item by code or name - nothing was changed.";
        }
        catch (Exception ex) { ErrorMessage = "Could not import: " + ex.Message; }
    }

    // ---------------------------------------------------------------- Export

    private static string Safe(string s) =>
        string.Concat(s.Select(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' ? c : '_')).Trim();

    /// <summary>Writes the whole matrix - every slab of every item - to an .xlsx the user can edit and
    /// bring back with <see cref="ImportMatrixAsync"/>.</summary>
    [RelayCommand]
    public async Task ExportMatrixAsync()
    {
        if (_allRows.Count == 0) { StatusMessage = "Nothing to export - load a price list first."; return; }

        var name = string.IsNullOrWhiteSpace(ListName) ? "Price Slabs" : ListName.Trim();
        var path = await FileDialogs.SaveAsync("Export price slabs matrix", Safe(name) + " Matrix.xlsx", "xlsx", "Excel workbook");
        if (path == null) return;

        try
        {
            // Fixed headers come first, then one header per slab in Slabs order, lining up with
            // the cell values written after the six fixed values of each row.
            var matrix = PriceSlabSheets.MatrixFixedHeaders.Concat(Slabs.Select(PriceSlabSheets.SlabHeader)).ToList();
            // Writes _allRows, so items hidden by the current filter are exported as well.
            SheetIo.Write(path, "Price Slabs Matrix", matrix,
                _allRows.Select(r => (IReadOnlyList<object>)new object[] { r.Sku, r.Name, r.GroupName, r.Unit, r.BaseRate, r.CurrentStock }
                    .Concat(r.Cells.Select(c => (object)c.Rate)).ToArray()));
            StatusMessage = $"Exported {_allRows.Count} items x {Slabs.Count} slab(s) to {path}. Change the rates (or add a slab column) and Import it back.";
        }
        catch (Exception ex) { ErrorMessage = "Export failed: " + ex.Message; }
    }

    /// <summary>Writes every active debtor with its current slab, if any. Fill in the Assigned Slab column and
    /// bring it back with the import below.</summary>
    [RelayCommand]
    public async Task ExportAssignmentsAsync()
    {
        // Customers and assignments are both scoped by the company, so nothing is written without
        // one.
        if (CompanyId == Guid.Empty) return;

        var path = await FileDialogs.SaveAsync("Export customer slab assignments", "Customer Pricing Slabs.xlsx", "xlsx", "Excel workbook");
        if (path == null) return;

        try
        {
            await EnsureDebtorsAsync();
            // Assignments are fetched only if none are cached yet.
            if (_allAssignments.Count == 0) await LoadAssignmentsAsync();
            // Keeps one assignment per customer: the first for that ledger in the name-sorted
            // list.
            var byLedger = _allAssignments.GroupBy(a => a.LedgerId).ToDictionary(g => g.Key, g => g.First());
            // Customers with no assignment are written with the list now on screen, or the default
            // name when it is blank.
            var defaultList = string.IsNullOrWhiteSpace(ListName) ? "Standard B2B Slabs Matrix" : ListName.Trim();

            SheetIo.Write(path, "Customer Slab Assignments", PriceSlabSheets.AssignHeaders, _debtorLedgers.Select<LedgerDto, IReadOnlyList<object>>(l =>
            {
                byLedger.TryGetValue(l.Id, out var a);
                return new object[]
                {
                    l.Name,
                    l.AccountGroupName ?? "Sundry Debtors",
                    l.Gstin,
                    a?.PriceList ?? defaultList,
                    a?.Slab ?? string.Empty,
                    a?.From?.ToString("dd-MM-yyyy") ?? string.Empty,
                    a?.To?.ToString("dd-MM-yyyy") ?? string.Empty
                };
            }));
            // Dates are written as day-month-year; blank cells mark a customer with no slab.
            StatusMessage = $"Exported {_debtorLedgers.Count} customers ({byLedger.Count} with a slab) to {path}. Fill in Assigned Slab and import it back.";
        }
        catch (Exception ex) { ErrorMessage = "Export failed: " + ErpApi.Friendly(ex); }
    }

    private List<LedgerDto> _debtorLedgers = new();

    /// <summary>
    /// Loads the debtor ledgers once and reuses them for both export and import.
    /// </summary>
    private async Task EnsureDebtorsAsync()
    {
        if (_debtorLedgers.Count > 0) return;
        var groups = await _client.AccountGroups.GetAllAsync(CompanyId);
        var ids = SalesmanAssignmentViewModel.DebtorGroupIds(groups);
        var page = await _client.Ledgers.GetAllAsync(CompanyId, 1, 100000, null);
        // Keeps active ledgers in the debtor groups, sorted by name ignoring case.
        _debtorLedgers = page.Items.Where(l => l.IsActive && ids.Contains(l.AccountGroupId)).OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Lines read from the chosen sheet, awaiting the user's go-ahead to actually assign them.</summary>
    public ObservableCollection<SlabAssignmentLine> AssignImportLines { get; } = new();
    [ObservableProperty] private bool _isAssignImportOpen;
    [ObservableProperty] private string _assignImportSummary = string.Empty;

    /// <summary>Pick the sheet, review every line, then apply the good ones. Rows that do not resolve to a
    /// customer or slab are shown and left out.</summary>
    [RelayCommand]
    public async Task ImportAssignmentsAsync()
    {
        if (CompanyId == Guid.Empty) return;

        // Uses the list chosen on the Assignments tab, or the list in the grid when none is
        // chosen.
        var target = AssignPriceList ?? PriceLists.FirstOrDefault(p => p.Id == _loadedListId);
        // An unsaved list has no id to assign customers to, so it is refused.
        if (target == null || target.Id == NewListId)
        { ErrorMessage = "Save the price list first, then pick it under \"Price list\" on the right and import."; return; }

        var path = await FileDialogs.OpenAsync("Import customer slab assignments", "Excel or CSV", new[] { "xlsx", "csv" });
        if (path == null) return;
        ErrorMessage = null;

        try
        {
            await EnsureDebtorsAsync();
            // Loads the target list's slab names first when none are loaded, so sheet slabs can be
            // checked against them.
            if (AssignSlabs.Count == 0) await LoadAssignSlabsAsync(target);

            // Customers are matched on name, parsed alias, GSTIN or phone number; today's date is
            // passed to PriceSlabSheets.ImportAssignments.
            var lines = PriceSlabSheets.ImportAssignments(SheetIo.Read(path),
                _debtorLedgers.Select(l => new AssignCustomer(l.Id, l.Name, BranoRel.Application.Features.Ledgers.Dtos.LedgerAliasHelper.Parse(l.Alias), l.Gstin, l.PhoneNumber)).ToList(),
                AssignSlabs.ToList(), DateTime.Today);

            AssignImportLines.Clear();
            // Lines are sorted with problem rows first (false before true), then by sheet row.
            foreach (var l in lines.OrderBy(l => l.IsOk).ThenBy(l => l.SheetRow)) AssignImportLines.Add(l);
            var ok = lines.Count(l => l.IsOk);
            AssignImportSummary = $"{lines.Count} rows read for price list \"{target.Name}\": {ok} ready, {lines.Count - ok} with a problem (skipped). "
                + "Applying replaces each ready customer's current slab.";
            // Opens the review panel; nothing is sent until ApplyAssignImportAsync runs.
            IsAssignImportOpen = true;
        }
        catch (Exception ex) { ErrorMessage = "Could not read the sheet: " + ex.Message; }
    }

    [RelayCommand]
    public async Task ApplyAssignImportAsync()
    {
        var target = AssignPriceList ?? PriceLists.FirstOrDefault(p => p.Id == _loadedListId);
        // Only lines marked OK that resolved to a ledger are sent.
        var usable = AssignImportLines.Where(l => l.IsOk && l.LedgerId is not null).ToList();
        // The panel closes even when there is nothing to send.
        IsAssignImportOpen = false;
        if (usable.Count == 0 || target == null) { StatusMessage = "No usable rows to import."; return; }

        IsLoading = true;
        try
        {
            // Every imported line is sent as an active assignment on the target list, all in one
            // request.
            var req = new BulkAssignCustomerPriceListRequest(usable.Select(l => new AssignCustomerPriceListRequest(
                l.LedgerId!.Value, l.Slab, l.From, l.To, target.Id == NewListId ? null : target.Id, true)).ToList());
            // The server replies with the number of customers assigned, and that number is shown.
            var count = await ErpApi.PostAsync<int>(Http, $"{Base}/assignments/bulk", req);
            await LoadAssignmentsAsync();
            StatusMessage = $"Assigned {count} customer(s) to their slabs from the sheet.";
        }
        catch (Exception ex) { ErrorMessage = "Import failed: " + ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    public void CancelAssignImport() => IsAssignImportOpen = false;

    // ---------------------------------------------------------------- Shell

    [RelayCommand]
    public void Close()
    {
        // The host subscribes to this event to close the window.
        RequestClose?.Invoke();
    }

    // ---------------------------------------------------------------- Import highlights

    private HashSet<Guid>? _importedItems;
    /// <summary>
    /// True only after an import changed at least one item.
    /// </summary>
    public bool HasImportedItems => _importedItems is { Count: > 0 };

    /// <summary>Set by the 'Updated items only' checkbox - shows only the rows the last import changed, so the rest of the list is never paged past.</summary>
    [ObservableProperty] private bool _updatedOnly;

    /// <summary>
    /// A row passes when the toggle is off or no import has happened, and otherwise only if the
    /// last import changed it.
    /// </summary>
    private bool PassesImportFilter(PriceMatrixRow r) => !UpdatedOnly || _importedItems == null || _importedItems.Contains(r.StockItemId);

    /// <summary>
    /// Toggling the view re-filters the grid at once.
    /// </summary>
    partial void OnUpdatedOnlyChanged(bool value) => Filter();
}
