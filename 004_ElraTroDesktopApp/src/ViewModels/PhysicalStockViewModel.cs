/*
 * Runs a physical stock count screen. It loads the company's active stock items and a Physical
 * Stock voucher type, keeps an editable list of count lines, and posts the counted lines as one
 * voucher. InitializeAsync must run first, because it fills _type, _items, Items and Groups, which
 * loading, importing and saving all read. Lines come in by hand, by group through LoadItems, or
 * from a spreadsheet through ImportSheetAsync, and ExportSheetAsync writes the same lines out as a
 * count sheet. Any change to Lines or to a line's properties re-runs Totals, which rebuilds
 * Summary.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Inventory;
using ElraTro.Desktop.Core.Masters;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;
using Box = ElraTro.Desktop.Core.Inventory.PhysicalCount;

namespace ElraTro.Desktop.App.ViewModels;

/// Physical Stock Verification: count the books against the counters, record the counts as a Physical Stock voucher and
/// the items become exactly what was counted - never blended.
public partial class PhysicalStockViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly MainWindowViewModel _main;

    public ObservableCollection<PhysicalStockLine> Lines { get; } = new();
    public ObservableCollection<StockItemDto> Items { get; } = new();
    public ObservableCollection<string> Groups { get; } = new();

    [ObservableProperty] private DateTimeOffset? _voucherDate = DateTimeOffset.Now.Date;
    [ObservableProperty] private string _referenceNumber = string.Empty;
    [ObservableProperty] private string _narration = string.Empty;
    [ObservableProperty] private PhysicalStockLine? _selectedLine;
    /// <summary>
    /// Holds a group name or the "(All groups)" entry that InitializeAsync puts first; LoadItems
    /// treats that entry and null alike as no group filter.
    /// </summary>
    [ObservableProperty] private string? _loadGroup;
    /// <summary>
    /// When true, LoadItems skips items whose book stock is exactly zero; items with negative book
    /// stock still load.
    /// </summary>
    [ObservableProperty] private bool _onlyWithStock = true;
    /// <summary>
    /// Set while loading or saving; SaveAsync returns at once while it is true, so a second Ctrl+S
    /// during a save does nothing.
    /// </summary>
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string _voucherTypeName = "Physical Stock";
    [ObservableProperty] private string _nextNumber = string.Empty;
    [ObservableProperty] private string _summary = string.Empty;

    /// <summary>
    /// Stays null when the company has no active Physical Stock voucher type, and SaveAsync refuses
    /// to save in that case.
    /// </summary>
    private VoucherTypeDto? _type;
    /// <summary>
    /// Active items sorted by name, as loaded; group loading and sheet import read this list, so an
    /// item made through CreateItem, which joins Items only, is absent here until the next
    /// InitializeAsync.
    /// </summary>
    private List<StockItemDto> _items = new();
    /// <summary>
    /// Kept for every attempt of the same voucher, so a retried save after a failure sends the same
    /// key; it is renewed only after a successful save.
    /// </summary>
    private Guid _idempotencyKey = Guid.NewGuid();

    public PhysicalStockViewModel(IElraTroClient client, ISettingsStore settings, MainWindowViewModel main)
    {
        _client = client;
        _settings = settings;
        _main = main;
        // Each added line gets a handler so editing its item or count refreshes Summary; Clear
        // raises a reset with no NewItems, and the Totals call after the loop still recomputes.
        Lines.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null) foreach (PhysicalStockLine l in e.NewItems) l.PropertyChanged += (_, _) => Totals();
            Totals();
        };
    }

    /// <summary>
    /// A blank line, or an item with no valid count, is not unsaved work.
    /// </summary>
    public bool HasUnsavedChanges => Lines.Any(l => l.Item != null && l.IsCounted);
    public void DiscardChanges() => Lines.Clear();

    public bool HandleKey(Avalonia.Input.Key key, Avalonia.Input.KeyModifiers modifiers, bool inTextInput)
    {
        // && binds tighter than ||, so Ctrl+S saves anywhere, while Ctrl+A saves only when focus
        // is not in a text input.
        if ((key == Avalonia.Input.Key.S || key == Avalonia.Input.Key.A && !inTextInput)
            && modifiers == Avalonia.Input.KeyModifiers.Control)
        {
            // Not awaited; SaveAsync reports failures through ErrorMessage itself.
            _ = SaveAsync();
            return true;
        }
        if (key == Avalonia.Input.Key.Insert && modifiers == Avalonia.Input.KeyModifiers.None)
        {
            AddLine();
            return true;
        }
        if (key == Avalonia.Input.Key.D && modifiers == Avalonia.Input.KeyModifiers.Control && SelectedLine != null)
        {
            RemoveLine();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Guid.Empty stands for no active company; CreateItem and InitializeAsync stop early on it.
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;

    /// Add a stock item from the quick-create dialog; select it if the line asked.
    [RelayCommand]
    public async Task CreateItem(object? request)
    {
        if (CompanyId == Guid.Empty) return;
        StockItemDto? item = await QuickMasterWindow.CreateItemAsync(_client, CompanyId,
            (request as SearchCreateRequest)?.Text, Items);
        if (item == null) return;
        // Adds the item only if no listed item has the same Id.
        if (Items.All(s => s.Id != item.Id)) Items.Add(item);
        // The target is checked against Lines so that a line removed while the dialog was open is
        // not given the item.
        if ((request as SearchCreateRequest)?.Target is PhysicalStockLine line && Lines.Contains(line)) line.Item = item;
    }

    public async Task InitializeAsync()
    {
        if (CompanyId == Guid.Empty) { ErrorMessage = "Open a company first."; return; }
        IsLoading = true;
        try
        {
            IReadOnlyCollection<VoucherTypeDto> types = await _client.VoucherTypes.GetAllAsync(CompanyId);
            // Sorting descending on IsDefault puts a default type ahead of other active ones;
            // without a default, the first active one is taken.
            _type = types.Where(t => t.Category == VoucherCategory.PhysicalStock && t.IsActive)
                .OrderByDescending(t => t.IsDefault).FirstOrDefault();
            // A missing type only sets the error; items still load, so counting can go on, but
            // saving stays blocked.
            if (_type == null)
                ErrorMessage = "There is no Physical Stock voucher type. Create one in Masters › Voucher Types "
                    + "(Type: Physical Stock).";
            else
            {
                VoucherTypeName = _type.Name;
                NextNumber = _type.PreviewNextNumber ?? string.Empty;
            }

            IReadOnlyCollection<StockItemDto> stock = await _client.Inventory.GetStockItemsAsync(CompanyId);
            _items = stock.Where(i => i.IsActive).OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
            Items.Clear();
            foreach (StockItemDto i in _items) Items.Add(i);

            Groups.Clear();
            Groups.Add("(All groups)");
            // Blank group names are skipped, and names differing only in case appear once; the
            // sentinel stays at index 0, so the next line selects all groups.
            foreach (string g in _items.Select(i => i.ItemGroupName).Where(g => !string.IsNullOrWhiteSpace(g))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(g => g))
                Groups.Add(g!);
            LoadGroup = Groups[0];

            // Existing lines survive a reload; a blank line is added only to an empty list, as
            // after a save.
            if (Lines.Count == 0) AddLine();
            StatusMessage = "Pick an item and type the quantity counted (Enter moves on), or load a whole group. "
                + "Blank = not counted. Ctrl+A saves.";
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    private void Totals()
    {
        List<PhysicalStockLine> counted = Lines.Where(l => l.Item != null && l.IsCounted).ToList();
        // Short lines have a negative Difference, which the minus turns positive: a Difference of
        // -3 at rate 50 adds 150 to the short value.
        decimal shortValue = counted.Where(l => l.IsShort).Sum(l => -(l.Difference ?? 0) * l.Rate);
        decimal excessValue = counted.Where(l => l.IsExcess).Sum(l => (l.Difference ?? 0) * l.Rate);
        Summary = $"{counted.Count} item(s) counted  ·  {counted.Count(l => l.IsShort)} short (₹{shortValue:#,##0.00})"
            + $"  ·  {counted.Count(l => l.IsExcess)} excess (₹{excessValue:#,##0.00})  ·  "
            + $"counted value ₹{counted.Sum(l => l.Value):#,##0.00}";
    }

    [RelayCommand]
    public void AddLine()
    {
        PhysicalStockLine line = new(null);
        Lines.Add(line);
        SelectedLine = line;
    }

    [RelayCommand]
    public void RemoveLine()
    {
        // With no selection this does nothing.
        if (SelectedLine == null) return;
        int index = Lines.IndexOf(SelectedLine);
        Lines.Remove(SelectedLine);
        if (Lines.Count == 0) AddLine();
        // Selection stays at the same position or falls back to the new last line: removing index
        // 2 of three lines leaves two, and Clamp(2, 0, 1) selects index 1.
        SelectedLine = Lines[Math.Clamp(index, 0, Lines.Count - 1)];
    }

    /// Add every item of the chosen group (with stock) that is not already on the list, ready to be counted.
    [RelayCommand]
    public void LoadItems()
    {
        bool all = LoadGroup == null || LoadGroup == "(All groups)";
        // Items already on the list are skipped, so a second LoadItems of the same group adds
        // nothing.
        HashSet<Guid> have = Lines.Where(l => l.Item != null).Select(l => l.Item!.Id).ToHashSet();
        List<StockItemDto> add = _items.Where(i => (all || string.Equals(i.ItemGroupName, LoadGroup, StringComparison.OrdinalIgnoreCase))
                && (!OnlyWithStock || i.CurrentStockQty != 0) && !have.Contains(i.Id)).ToList();
        // Rows with neither item nor count are removed first, so loaded items are not left below
        // an empty row; a row with a count but no item stays.
        foreach (PhysicalStockLine empty in Lines.Where(l => l.Item == null && !l.IsCounted).ToList())
            Lines.Remove(empty);
        foreach (StockItemDto i in add) Lines.Add(new PhysicalStockLine(i));
        // The grid always keeps at least one line to type into.
        if (Lines.Count == 0) AddLine();
        StatusMessage = $"Added {add.Count} item(s) with their book stock. Type the counted quantities; leave blank "
            + "what you did not count.";
    }

    [RelayCommand]
    public void CountedEqualsBook()
    {
        int n = 0;
        // Lines that already have a count keep it; only uncounted item lines are filled.
        foreach (PhysicalStockLine l in Lines.Where(l => l.Item != null && !l.IsCounted))
        {
            // The "0.###" format keeps up to three decimals: 12.5 gives "12.5", 3 gives "3",
            // 1.23456 gives "1.235".
            l.CountedText = l.BookStock.ToString("0.###");
            n++;
        }
        StatusMessage = $"{n} uncounted line(s) set to their book stock (no difference). Change only what differs.";
    }

    /// Count sheet - one row per item with its book stock and the quantity counted so far.
    [RelayCommand]
    public async Task ExportSheetAsync()
    {
        // Blank rows are left off the sheet.
        List<PhysicalStockLine> lines = Lines.Where(l => l.Item != null).ToList();
        if (lines.Count == 0) { StatusMessage = "Load the items to count first (Load items)."; return; }
        string? path = await FileDialogs.SaveAsync("Count sheet", $"Physical Count {DateTime.Now:yyyy-MM-dd}.xlsx",
            "xlsx", "Excel workbook");
        if (path == null) return;
        try
        {
            // Row values must stay in the order of Box.SheetHeaders; uncounted lines pass a null
            // Counted.
            SheetIo.Write(path, "Count Sheet", Box.SheetHeaders,
                lines.Select(l => (IReadOnlyList<object?>)new object?[]
                {
                    l.Item!.PartNumber, l.Item.Name, l.Group, l.Unit, l.BookStock, l.Counted
                }));
            StatusMessage = $"Count sheet saved to {path}. Fill in Counted Qty (blank = not counted) and Import it back.";
        }
        catch (Exception ex) { ErrorMessage = "Could not save: " + ex.Message; }
    }

    /// Bring back a filled sheet; every matched item gets its counted quantity.
    [RelayCommand]
    public async Task ImportSheetAsync()
    {
        // There is nothing to match rows against until InitializeAsync has loaded items.
        if (_items.Count == 0) return;
        string? path = await FileDialogs.OpenAsync("Import counted quantities", "Excel or CSV", "xlsx", "csv");
        if (path == null) return;
        ErrorMessage = null;
        try
        {
            // Each loaded item is offered with its id, name, part number and barcode for
            // Box.ImportSheet to match rows against.
            CountImport import = Box.ImportSheet(SheetIo.Read(path),
                _items.Select(i => new CountItem(i.Id, i.Name, i.PartNumber, i.Barcode)));
            foreach (PhysicalStockLine empty in Lines.Where(l => l.Item == null && !l.IsCounted).ToList())
                Lines.Remove(empty);
            foreach ((Guid id, decimal qty) in import.Counted)
            {
                // An item already on the list has its count replaced; otherwise a new line is
                // created for it.
                PhysicalStockLine? line = Lines.FirstOrDefault(l => l.Item?.Id == id);
                if (line == null) { line = new PhysicalStockLine(_items.First(i => i.Id == id)); Lines.Add(line); }
                line.CountedText = qty.ToString("0.###");
            }
            if (Lines.Count == 0) AddLine();
            // At most five unmatched entries are named, with "..." when there are more; problems
            // are likewise cut to five.
            StatusMessage = $"Imported {import.Counted.Count} counted item(s) from {Path.GetFileName(path)}"
                + (import.Unmatched.Count > 0 ? ". Not found: " + string.Join(", ", import.Unmatched.Take(5))
                    + (import.Unmatched.Count > 5 ? " ..." : "") : "") + ".";
            if (import.Problems.Count > 0) ErrorMessage = string.Join(" ", import.Problems.Take(5));
        }
        catch (Exception ex) { ErrorMessage = "Could not read the sheet: " + ex.Message; }
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        if (IsLoading) return;
        ErrorMessage = null;
        if (_type == null) { ErrorMessage = "There is no Physical Stock voucher type."; return; }
        if (VoucherDate is not { } date) { ErrorMessage = "Enter the date of the count."; return; }

        // A line whose text is not blank but did not read as a count is selected and blocks the
        // whole save.
        PhysicalStockLine? bad = Lines.FirstOrDefault(l => l.Item != null && !string.IsNullOrWhiteSpace(l.CountedText) && !l.IsCounted);
        if (bad != null)
        {
            SelectedLine = bad;
            ErrorMessage = $"{bad.Item!.Name}: counted quantity \"{bad.CountedText}\" is not a number of 0 or more.";
            return;
        }
        // Item lines with blank text are left out of the voucher.
        List<PhysicalStockLine> counted = Lines.Where(l => l.Item != null && l.IsCounted).ToList();
        if (counted.Count == 0) { ErrorMessage = "Type the counted quantity of at least one item."; return; }
        // The same item on two counted lines stops the save, and the first such item is named.
        IGrouping<Guid, PhysicalStockLine>? dup = counted.GroupBy(l => l.Item!.Id).FirstOrDefault(g => g.Count() > 1);
        if (dup != null) { ErrorMessage = $"{dup.First().Item!.Name} is on the list twice - add the quantities into one line."; return; }

        IsLoading = true;
        try
        {
            // With book 10 and counted 7, Difference is -3 and the line reads "Short 3 (book 10)";
            // a null or zero Difference reads "Physical count".
            List<VoucherItemLineInput> itemLines = counted.Select(l => new VoucherItemLineInput(
                l.Item!.Id, l.Counted!.Value, l.Rate, l.Value,
                l.Difference is { } d and not 0m
                    ? (d < 0 ? $"Short {-d:0.###}" : $"Excess {d:0.###}") + $" (book {l.BookStock:0.###})"
                    : "Physical count", true)).ToList();

            // The ledger-line list is empty: the voucher carries only the item lines.
            var command = new CreateVoucherCommand(
                CompanyId,
                _type.Id,
                DateOnly.FromDateTime(date.Date),
                string.IsNullOrWhiteSpace(Narration) ? "Physical stock verification" : Narration.Trim(),
                string.IsNullOrWhiteSpace(ReferenceNumber) ? null : ReferenceNumber.Trim(),
                null,
                _idempotencyKey,
                new List<VoucherLineInput>(),
                itemLines);

            VoucherDto voucher = await _client.Vouchers.CreateAsync(CompanyId, command);
            // A new key after success keeps the next voucher from reusing this one's key.
            _idempotencyKey = Guid.NewGuid();
            Lines.Clear();
            ReferenceNumber = Narration = string.Empty;
            // The reload refreshes book stock and the next number; the status is set afterwards
            // because InitializeAsync overwrites StatusMessage.
            await InitializeAsync();
            StatusMessage = $"Saved {voucher.VoucherNumber}: {itemLines.Count} item(s). Their stock is now the counted "
                + $"quantity from {date:dd-MMM-yyyy}.";
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Leaves the screen through the main window's back navigation.
    /// </summary>
    [RelayCommand] public void Back() => _main.NavigateBack();
}
