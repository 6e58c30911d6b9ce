using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Masters;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Salesmen.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Tally: Alter › Add-on Masters › Salesman Assignment — one screen that hangs
/// every customer of the company on a salesman, so a list of salesmen doesn't sit
/// unused. The salesman comes back from the ledger screen the same way the
/// accountant's does, so assigning here and opening the customer agree.
/// </summary>
public partial class SalesmanAssignmentViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges
{
    // Tally shows every debtor - with no salesman too - so the default view lists them all;
    // the other entries narrow it down.
    public static readonly string[] Filters =
        ["All customers", "Without a salesman", "With a salesman", "Changed, not saved"];

    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly MainWindowViewModel _main;

    // Everything that was ever loaded, so the picker (customer or salesman) narrows the
    // view without a server round-trip per keystroke.
    private List<CustomerAssignRow> _all = [];

    [ObservableProperty] private ObservableCollection<CustomerAssignRow> _rows = new();
    [ObservableProperty] private ObservableCollection<SalesmanDto> _salesmen = new();
    [ObservableProperty] private CustomerAssignRow? _selectedRow;
    [ObservableProperty] private string _searchTerm = string.Empty;
    [ObservableProperty] private string _filter = Filters[0];
    [ObservableProperty] private SalesmanDto? _filterSalesman;
    [ObservableProperty] private SalesmanDto? _bulkSalesman;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string _summary = string.Empty;
    [ObservableProperty] private bool _isImportOpen;
    [ObservableProperty] private ObservableCollection<AssignmentLine> _importLines = new();
    [ObservableProperty] private string _importSummary = string.Empty;

    public SalesmanAssignmentViewModel(IElraTroClient client, ISettingsStore settings, MainWindowViewModel main)
    {
        _client = client;
        _settings = settings;
        _main = main;
    }

    public IReadOnlyList<string> FilterChoices => Filters;

    public bool HasUnsavedChanges => _all.Any(r => r.IsChanged);

    /// <summary>Something navigated away: put the server's salesman back on every
    /// changed row.</summary>
    public void DiscardChanges()
    {
        foreach (var r in _all)
        {
            // Every row goes back to the salesman the server last returned. A row whose salesman
            // is not in the active list ends up with none.
            r.Salesman = Salesmen.FirstOrDefault(s => s.Id == r.Ledger.AssignedExecutiveId);
        }
        ApplyFilter();
    }

    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        // The save runs in the background, so the key is reported as handled right away.
        if (key == Key.S && modifiers == KeyModifiers.Control) { _ = SaveAsync(); return true; }
        // Escape closes only the import preview. Otherwise it falls through to whatever handles it
        // next.
        if (key == Key.Escape && IsImportOpen) { IsImportOpen = false; return true; }
        if (key == Key.F5 && modifiers == KeyModifiers.None) { _ = LoadAsync(); return true; }
        return false;
    }

    /// <summary>
    /// Guid.Empty stands for "no company open". LoadAsync checks for it before calling the server.
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;

    partial void OnSearchTermChanged(string value) => ApplyFilter();

    partial void OnFilterChanged(string value) => ApplyFilter();

    partial void OnFilterSalesmanChanged(SalesmanDto? value) => ApplyFilter();

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (CompanyId == Guid.Empty) { StatusMessage = "Open a company first."; return; }
        // A reload rebuilds _all from the server, which would throw away every edit not yet saved.
        if (HasUnsavedChanges) { StatusMessage = "Save or undo your changes before reloading."; return; }

        IsLoading = true;
        StatusMessage = "Loading customers and salesmen...";
        try
        {
            // Debtors only - a salesman is assigned to a customer, never to a supplier.
            var groups = await _client.AccountGroups.GetAllAsync(CompanyId);
            var debtorGroupIds = DebtorGroupIds(groups);

            // Everything flat: the picker wants the whole list, not one parent at a time.
            var ledgers = await _client.Ledgers.GetAllAsync(CompanyId, 1, 100000);

            // Active only: picking a departed salesman for a new customer is a mistake.
            var salesmen = (await _client.Salesmen.GetAllAsync(CompanyId, true))
                .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
            Salesmen = new ObservableCollection<SalesmanDto>(salesmen);

            // Only ledgers in a debtor group become rows. Each row starts with its salesman looked
            // up among the active salesmen just loaded.
            _all = ledgers.Items
                .Where(l => debtorGroupIds.Contains(l.AccountGroupId))
                .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
                .Select(l => new CustomerAssignRow(l, salesmen.FirstOrDefault(s => s.Id == l.AssignedExecutiveId)))
                .ToList();

            foreach (var r in _all)
            {
                // Each row gets its own handler, so the summary's "changed" count follows a row as
                // soon as it flips, even one edited outside a bulk action.
                r.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(CustomerAssignRow.IsChanged)) UpdateSummary();
                };
            }
            ApplyFilter();
            StatusMessage = salesmen.Count == 0
                ? "No salesmen yet - create them in Add-on Masters › Salesmen / Executives first."
                : $"{_all.Count} customers, {salesmen.Count} salesmen.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load: " + ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Sundry Debtors and every group under it - a customer's ledger can sit in a
    /// subgroup.</summary>
    public static HashSet<Guid> DebtorGroupIds(IEnumerable<BranoRel.Application.Features.AccountGroups.Dtos.AccountGroupDto> groups)
    {
        var all = groups.ToList();
        // The match is on the trimmed name, ignoring case. With no group of that name the set
        // stays empty and no customer is listed.
        var set = all.Where(g => string.Equals(g.Name.Trim(), "Sundry Debtors", StringComparison.OrdinalIgnoreCase))
            .Select(g => g.Id).ToHashSet();
        bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (var g in all)
            {
                // The loop repeats until a full pass adds nothing, so a subgroup listed before its
                // parent is still picked up. With Sundry Debtors › Retail › Retail North and North
                // listed first, pass one adds Retail, pass two adds North, and pass three adds
                // nothing and ends. The set only grows, so the loop always finishes.
                if (g.ParentGroupId is { } p && set.Contains(p) && set.Add(g.Id)) grew = true;
            }
        }
        return set;
    }

    internal static bool ContainsWord(string? t, string w) => t != null && t.Contains(w, StringComparison.OrdinalIgnoreCase);

    private void ApplyFilter()
    {
        // Only spaces split the search. An empty or blank term gives no words and filters nothing.
        var words = (SearchTerm ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        IEnumerable<CustomerAssignRow> view = _all;
        if (words.Length > 0)
        {
            // Every word has to match somewhere, not the whole phrase in one field - so
            // "raju agro" finds a customer whose salesman is Raju in Agro City.
            view = view.Where(r => words.All(w =>
                ContainsWord(r.Name, w)
                || ContainsWord(r.Gstin, w)
                || ContainsWord(r.Phone, w)
                || ContainsWord(r.State, w)
                || ContainsWord(r.Salesman?.Name, w)
                || ContainsWord(r.Ledger.Alias, w)));
        }

        // Filters are compared by their text, so the entries of Filters and these cases must stay
        // in step.
        view = Filter switch
        {
            // The default view: every debtor, assigned or not - Tally lists them all.
            // "Without a salesman" and "With a salesman" narrow it down.
            var f when f == Filters[1] => view.Where(r => r.Salesman == null),
            var f when f == Filters[2] => view.Where(r => r.Salesman != null),
            var f when f == Filters[3] => view.Where(r => r.IsChanged),
            _ => view
        };
        if (FilterSalesman != null)
        {
            var id = FilterSalesman.Id;
            // The id is copied out once, so the lambda does not read FilterSalesman again while
            // the view is built.
            view = view.Where(r => r.Salesman?.Id == id);
        }

        // A new collection replaces Rows on every filter change, so the grid rebinds to exactly
        // the filtered rows.
        Rows = new ObservableCollection<CustomerAssignRow>(view);
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // The counts are taken over all customers, not just the shown ones.
        int changed = _all.Count(r => r.IsChanged);
        int unassigned = _all.Count(r => r.Salesman == null);
        Summary = $"Showing {Rows.Count} of {_all.Count} customers  ·  {unassigned} without a salesman"
            + (changed > 0 ? $"  ·  {changed} changed, not saved (Ctrl+S)" : "");
    }

    [RelayCommand]
    public void ClearFilters()
    {
        SearchTerm = string.Empty;
        FilterSalesman = null;
        Filter = Filters[0];
    }

    [RelayCommand]
    public void CheckAllShown()
    {
        // This is a toggle. If any shown row is unticked, all shown rows are ticked; if every row
        // is already ticked, all are unticked. Rows hidden by the filter are left alone.
        bool turnOn = Rows.Any(r => !r.IsChecked);
        foreach (var r in Rows) r.IsChecked = turnOn;
    }

    /// <summary>The rows a bulk action works on: the ticked ones, or failing that
    /// the single row that's selected - so one customer doesn't need its checkbox
    /// ticked before hanging a salesman on it.</summary>
    private List<CustomerAssignRow> Targets()
    {
        // The ticks are read from _all, not from Rows, so ticked rows hidden by the current filter
        // are included too.
        var ticked = _all.Where(r => r.IsChecked).ToList();
        if (ticked.Count > 0) return ticked;
        // With nothing ticked and nothing selected, the list is empty and the callers report that.
        return SelectedRow == null ? [] : [SelectedRow];
    }

    [RelayCommand]
    public void AssignChecked()
    {
        if (BulkSalesman == null) { StatusMessage = "Pick the salesman to assign first."; return; }
        var targets = Targets();
        if (targets.Count == 0) { StatusMessage = "Tick the customers to assign (or select one)."; return; }
        foreach (var r in targets) r.Salesman = BulkSalesman;
        StatusMessage = $"{BulkSalesman.Name} set on {targets.Count} customer(s) - press Save (Ctrl+S) to keep it.";
        UpdateSummary();
    }

    [RelayCommand]
    public void ClearChecked()
    {
        var targets = Targets();
        if (targets.Count == 0) { StatusMessage = "Tick the customers to clear (or select one)."; return; }
        foreach (var r in targets) r.Salesman = null;
        StatusMessage = $"Salesman cleared on {targets.Count} customer(s) - press Save (Ctrl+S) to keep it.";
        UpdateSummary();
    }

    [RelayCommand]
    public void UndoChanges()
    {
        DiscardChanges();
        StatusMessage = "Changes undone.";
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        // IsLoading blocks a second save started by Ctrl+S while one is running, and a save during
        // a load.
        if (IsLoading) return;
        var changed = _all.Where(r => r.IsChanged).ToList();
        if (changed.Count == 0) { StatusMessage = "Nothing to save."; return; }

        IsLoading = true;
        int ok = 0;
        var failed = new List<string>();
        try
        {
            // One row at a time against the existing endpoint, not a new bulk one: each
            // customer is its own ledger with its own 409 - a bulk failure couldn't say
            // which of them moved.
            foreach (var r in changed)
            {
                try
                {
                    // This is the position of the row being saved. After 2 saved and 1 failed it
                    // reads "Saving 4 of N".
                    StatusMessage = $"Saving {ok + failed.Count + 1} of {changed.Count}...";
                    var saved = await _client.Ledgers.UpdateAsync(
                        CompanyId, r.Ledger.Id,
                        LedgersViewModel.UpdateFrom(r.Ledger, null, r.Salesman, setSalesman: true));
                    // Only rows the server accepted are passed to Saved. A failed row is only
                    // recorded in the failure list.
                    r.Saved(saved);
                    ok++;
                }
                catch (Exception ex)
                {
                    // One failure does not stop the loop, so the other rows are still tried.
                    failed.Add($"{r.Name}: {ErpApi.Friendly(ex)}");
                }
            }
        }
        finally
        {
            IsLoading = false;
        }
        UpdateSummary();
        // At most three failures are spelled out, then "...", so the status line stays short.
        StatusMessage = failed.Count == 0
            ? $"Saved {ok} assignment(s). They now show on each customer's ledger."
            : $"Saved {ok}, {failed.Count} failed - {string.Join("; ", failed.Take(3))}{(failed.Count > 3 ? " ..." : "")}";
    }

    // --- Excel round-trip --------------------------------------------------

    [RelayCommand]
    public async Task ExportAsync()
    {
        // The export covers every loaded customer, not just the filtered view.
        if (_all.Count == 0) { StatusMessage = "Nothing to export."; return; }
        var path = await FileDialogs.SaveAsync("Export salesman assignment",
            $"Salesman Assignment {DateTime.Now:yyyy-MM-dd}.xlsx", "xlsx", "Excel workbook");
        if (path == null) return;
        try
        {
            SheetIo.Write(path, "Salesman Assignment",
                ["Customer", "Salesman", "Salesman Code", "GSTIN", "Mobile", "State", "Group"],
                _all.Select(r => (IReadOnlyList<object?>)[
                    r.Name, r.Salesman?.Name, r.Salesman?.Code, r.Gstin, r.Phone, r.State, r.Group
                ]).ToList());
            StatusMessage = $"Exported {_all.Count} customers to {path}. Change the Salesman column and import it back.";
        }
        catch (Exception ex) { StatusMessage = "Export failed: " + ex.Message; }
    }

    [RelayCommand]
    public async Task ImportAsync()
    {
        if (_all.Count == 0) { StatusMessage = "Load the customers first."; return; }
        var path = await FileDialogs.OpenAsync("Import salesman assignment (Customer, Salesman columns)", "Excel or CSV", ["xlsx", "csv"]);
        if (path == null) return;
        try
        {
            var matched = SalesmanAssignmentImport.Match(
                SheetIo.Read(path),
                _all.Select(r => new AssignCustomer(r.Ledger.Id, r.Name, LedgerAliasHelper.Parse(r.Ledger.Alias), r.Gstin, r.Phone)).ToList(),
                Salesmen.Select(s => new AssignSalesman(s.Id, s.Name, s.Code)).ToList());
            // False sorts before true, so rows with a problem come first, each group in sheet
            // order.
            ImportLines = new ObservableCollection<AssignmentLine>(matched.OrderBy(l => l.IsOk).ThenBy(l => l.SheetRow));
            int ok = matched.Count(l => l.IsOk);
            ImportSummary = $"{matched.Count} rows read: {ok} ready, {matched.Count - ok} with a problem (those are skipped).";
            IsImportOpen = true;
        }
        catch (Exception ex) { StatusMessage = "Could not read the sheet: " + ex.Message; }
    }

    [RelayCommand]
    public async Task ApplyImportAsync()
    {
        // Only lines that matched both a customer and an outcome are applied; the rest were
        // announced as skipped.
        var use = ImportLines.Where(l => l.IsOk && l.CustomerId != null).ToList();
        IsImportOpen = false;
        if (use.Count == 0) { StatusMessage = "No usable rows in the sheet."; return; }

        foreach (var l in use)
        {
            var row = _all.FirstOrDefault(r => r.Ledger.Id == l.CustomerId);
            // ClearSalesman wins over SalesmanId, so a line can remove a salesman as well as set
            // one.
            if (row != null) row.Salesman = l.ClearSalesman ? null : Salesmen.FirstOrDefault(s => s.Id == l.SalesmanId);
        }
        ApplyFilter();
        // An import saves straight away instead of waiting for Ctrl+S.
        await SaveAsync();
    }

    [RelayCommand]
    public void CancelImport() => IsImportOpen = false;

    [RelayCommand]
    public void Back() => _main.NavigateToAccountMaster();
}
