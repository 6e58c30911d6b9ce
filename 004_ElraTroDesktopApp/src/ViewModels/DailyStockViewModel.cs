/*
 * Backs a two-tab daily stock screen: a stock sheet of raw materials and finished items for one
 * date, and a per-item settings grid that the code calls the conversion matrix. Server JSON is
 * mapped into row objects, with the full sheet rows kept in private lists and filtered, sorted
 * copies shown through observable collections. Property-change hooks drive the work: a date change
 * reloads the sheet, the first visit to tab 1 loads the grid, and a group change on tab 1 reloads
 * it. The sheet save posts only edited rows and then resets their baseline, while the grid save
 * posts every row and then reloads the sheet. InitializeAsync loads the groups and then the sheet.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;

namespace ElraTro.Desktop.App.ViewModels;

public partial class DailyStockViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    /// <summary>
    /// Tab index; only the value 1 is treated specially, as the conversion grid.
    /// </summary>
    [ObservableProperty] private int _selectedTab;
    /// <summary>
    /// A null date falls back to today in both the sheet load and the sheet save.
    /// </summary>
    [ObservableProperty] private DateTime? _asOnDate = DateTime.Today;
    [ObservableProperty] private bool _onlyFavourites;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _statusMessage;
    [ObservableProperty] private string _errorMessage;
    [ObservableProperty] private decimal _totalRawValue;
    [ObservableProperty] private decimal _totalFinishedValue;
    [ObservableProperty] private int _orderCount;
    /// <summary>
    /// Group filter for the conversion grid; an entry with Guid.Empty, or no entry at all, sends no
    /// group parameter.
    /// </summary>
    [ObservableProperty] private PickerItem _configGroup;

    /// <summary>Fixed value list matching the server's ItemType enum - persisted as a string.</summary>
    public IReadOnlyList<string> ItemTypes { get; } = new[] { "RawMaterial", "FinishedGood", "Other" };

    public ObservableCollection<ItemConversionRow> ConversionItems { get; } = new();
    public ObservableCollection<PickerItem> ItemGroups { get; } = new();
    [ObservableProperty] private string _searchText = string.Empty;

    /// <summary>
    /// Full, unfiltered sheet rows. Totals, the status counts and the save all read these, so rows
    /// hidden by the search or favourites filter still count and still get saved.
    /// </summary>
    private readonly List<DailyStockRow> _allRaw = new();
    private readonly List<DailyStockRow> _allFinished = new();

    public ObservableCollection<DailyStockRow> RawMaterials { get; } = new();
    public ObservableCollection<DailyStockRow> FinishedStock { get; } = new();

    public DailyStockViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    /// <summary>
    /// Read from settings on every access; when the key is absent it becomes Guid.Empty, and every
    /// load and save checks for that value before calling the server.
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;
    private HttpClient Http => _client.HttpClient;

    /// <summary>
    /// Raised for the hosting view; the commands do nothing when no handler is attached.
    /// </summary>
    public event Action RequestClose;
    public event Action RequestOpenRegister;

    /// <summary>
    /// With tab 1, setting SelectedTab starts a conversion load with no group, and LoadGroupsAsync
    /// then sets ConfigGroup, which starts another conversion load. With tab 0, the setter raises
    /// no change because 0 is the default.
    /// </summary>
    public async Task InitializeAsync(int tab = 0)
    {
        SelectedTab = tab;
        await LoadGroupsAsync();
        await LoadSheetAsync();
    }

    partial void OnSelectedTabChanged(int value)
    {
        // Loads the grid only on the first switch to tab 1 while it is empty; after that, only the
        // command or a group change reloads it.
        if (value == 1 && ConversionItems.Count == 0) _ = LoadConversionAsync();
    }

    /// <summary>
    /// The task is discarded without awaiting; LoadSheetAsync catches its own exceptions and shows
    /// them in ErrorMessage.
    /// </summary>
    partial void OnAsOnDateChanged(DateTime? value) => _ = LoadSheetAsync();
    /// <summary>
    /// Favourites and search only re-filter the rows already loaded, so they make no server call.
    /// </summary>
    partial void OnOnlyFavouritesChanged(bool value) => ApplyFilter();
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnConfigGroupChanged(PickerItem value)
    {
        if (SelectedTab == 1) _ = LoadConversionAsync();
    }

    // ---------------------------------------------------------------- groups

    private async Task LoadGroupsAsync()
    {
        if (CompanyId == Guid.Empty) return;
        try
        {
            ItemGroups.Clear();
            // The placeholder uses Guid.Empty, which LoadConversionAsync treats as no group
            // filter.
            ItemGroups.Add(new PickerItem(Guid.Empty, "(All groups)"));
            foreach (var g in (await _client.Inventory.GetItemGroupsAsync(CompanyId)).OrderBy(g => g.Name))
                ItemGroups.Add(new PickerItem(g.Id, g.Name));

            // Selecting the first entry raises OnConfigGroupChanged.
            ConfigGroup = ItemGroups[0];
        }
        catch { /* the tabs still work without the dropdown */ }
    }

    // --------------------------------------------------------------- daily stock

    [RelayCommand]
    public async Task LoadSheetAsync()
    {
        if (CompanyId == Guid.Empty)
        {
            ErrorMessage = "Select a company first (Companies > Companies).";
            return;
        }

        var date = (AsOnDate ?? DateTime.Today).ToString("yyyy-MM-dd");
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Favourites are never filtered on the server, so the OnlyFavourites toggle can work
            // locally without another request.
            var root = await ErpApi.GetAsync<JsonElement>(Http,
                $"api/v1/daily-tracking/stock-sheet?companyId={CompanyId}&asOnDate={date}&onlyFavourites=false");

            Replace(_allRaw, root, "rawMaterials", e => MapRow(e, raw: true));
            Replace(_allFinished, root, "finishedStock", e => MapRow(e, raw: false));

            ApplyFilter();
            Recalc();
            // Counts come from the full lists, not the filtered ones on screen.
            StatusMessage = $"{_allRaw.Count} raw materials · {_allFinished.Count} finished items for {AsOnDate:dd-MMM-yyyy}.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Detaches the old rows first, so discarded rows no longer trigger Recalc. A missing or
    /// non-array property leaves the target empty.
    /// </summary>
    private void Replace(List<DailyStockRow> target, JsonElement root, string prop, Func<JsonElement, DailyStockRow> make)
    {
        foreach (var old in target) old.PropertyChanged -= OnRowChanged;
        target.Clear();

        if (root.TryGetProperty(prop, out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in arr.EnumerateArray())
            {
                var row = make(e);
                row.PropertyChanged += OnRowChanged;
                target.Add(row);
            }
        }
    }

    private void OnRowChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only TodaysStock edits recompute the totals; edits to other fields leave them unchanged.
        if (e.PropertyName == nameof(DailyStockRow.TodaysStock)) Recalc();
    }

    private void Recalc()
    {
        TotalRawValue = _allRaw.Sum(r => r.StockValue);
        TotalFinishedValue = _allFinished.Sum(r => r.StockValue);
        // Counts raw rows with NeedsOrder set, including rows hidden by the filter.
        OrderCount = _allRaw.Count(r => r.NeedsOrder);
    }

    // visibility filter only - the save sends changed rows, not these projections
    private void ApplyFilter()
    {
        // An empty or whitespace query shows every row. For example, " bolt " trims to "bolt" and
        // matches "Hex Bolt" in the item or group name, ignoring case. Visible rows are ordered
        // with favourites first, then by group name, then by item name.
        var q = SearchText?.Trim() ?? string.Empty;
        bool Visible(DailyStockRow r) =>
            (!OnlyFavourites || r.IsFavourite) &&
            (q.Length == 0 || r.ItemName.Contains(q, StringComparison.OrdinalIgnoreCase)
                           || r.GroupName.Contains(q, StringComparison.OrdinalIgnoreCase));

        RawMaterials.Clear();
        foreach (var r in _allRaw.Where(Visible).OrderByDescending(r => r.IsFavourite).ThenBy(r => r.GroupName).ThenBy(r => r.ItemName))
            RawMaterials.Add(r);

        FinishedStock.Clear();
        foreach (var r in _allFinished.Where(Visible).OrderByDescending(r => r.IsFavourite).ThenBy(r => r.GroupName).ThenBy(r => r.ItemName))
            FinishedStock.Add(r);
    }

    /// <summary>
    /// Missing or wrongly typed fields become 0, an empty string, false or Guid.Empty. The Original
    /// values hold what was loaded, and SaveSheetAsync moves them after a successful post. Empty
    /// notes become null, so an empty and an absent note look the same. OrderedQty is read from
    /// "orderedStatus".
    /// </summary>
    internal static DailyStockRow MapRow(JsonElement e, bool raw) => new()
    {
        StockItemId = Id(e, "stockItemId"),
        ItemName = Str(e, "itemDescription"),
        GroupName = Str(e, "groupName"),
        Uom = Str(e, "uom"),
        IsRaw = raw,
        PcsInBox = Dec(e, "pcsInBox"),
        PcsInBundle = Dec(e, "pcsInBundle"),
        MinOrderLevel = Dec(e, "minOrderLevel"),
        AvgRate = Dec(e, "avgRate"),
        IsFavourite = Bool(e, "isFavourite"),
        TodaysStock = Dec(e, "todaysStock"),
        OrderedQty = Dec(e, "orderedStatus"),
        Notes = Str(e, "notes") is { Length: > 0 } n ? n : null,
        OriginalStock = Dec(e, "todaysStock"),
        OriginalOrdered = Dec(e, "orderedStatus"),
        OriginalNotes = Str(e, "notes") is { Length: > 0 } o ? o : null,
    };

    // only rows the operator actually touched are sent - never the whole grid
    [RelayCommand]
    public async Task SaveSheetAsync()
    {
        if (CompanyId == Guid.Empty) return;

        // Draws from the full lists, so edited rows currently filtered out of view are included.
        var changed = _allRaw.Concat(_allFinished).Where(r => r.IsChanged).ToList();
        if (changed.Count == 0)
        {
            StatusMessage = "Nothing changed - type today's counts first.";
            return;
        }

        // Only the changed rows are validated; one negative count blocks the whole save.
        if (changed.Any(r => r.TodaysStock < 0 || r.OrderedQty < 0))
        {
            ErrorMessage = "Stock and ordered quantities cannot be negative.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            await ErpApi.PostAsync(Http, "api/v1/daily-tracking/stock-sheet", new
            {
                companyId = CompanyId,
                date = (AsOnDate ?? DateTime.Today).ToString("yyyy-MM-dd"),
                items = changed.Select(r => new { r.StockItemId, StockQuantity = r.TodaysStock, OrderedQuantity = r.OrderedQty, r.AvgRate, r.Notes }).ToList(),
            });

            // Runs only after the post succeeds, moving each row's baseline to the saved values. A
            // failed post leaves the originals as they were, so the same rows are sent again on
            // retry.
            foreach (var r in changed)
            {
                r.OriginalStock = r.TodaysStock;
                r.OriginalOrdered = r.OrderedQty;
                r.OriginalNotes = r.Notes;
            }

            StatusMessage = $"Saved physical stock for {changed.Count} item(s).";
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    // persists immediately so the flag survives a reload
    [RelayCommand]
    public async Task ToggleFavouriteAsync(DailyStockRow row)
    {
        if (row == null || CompanyId == Guid.Empty) return;
        try
        {
            // Sends the inverted flag, and flips the row only after the server accepts it, so a
            // failed call leaves the flag unchanged.
            await ErpApi.PostAsync(Http, "api/v1/daily-tracking/toggle-favourite", new
            {
                companyId = CompanyId,
                stockItemId = row.StockItemId,
                isFavourite = !row.IsFavourite,
            });
            row.IsFavourite = !row.IsFavourite;
            // Keeps any loaded conversion-grid row for the same item in step.
            foreach (var c in ConversionItems.Where(c => c.StockItemId == row.StockItemId)) c.IsFavourite = row.IsFavourite;
            // Re-sorts the views, because favourites are ordered first and the favourites filter
            // may now hide the row.
            ApplyFilter();
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
    }

    // --------------------------------------------------------------- conversion

    [RelayCommand]
    public async Task LoadConversionAsync()
    {
        if (CompanyId == Guid.Empty) return;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Adds the group parameter only for a selected group with a non-empty id.
            var group = ConfigGroup is { Id: var gid } && gid != Guid.Empty ? $"&stockItemGroupId={gid}" : string.Empty;
            var root = await ErpApi.GetAsync<JsonElement>(Http,
                $"api/v1/daily-tracking/conversion-matrix?companyId={CompanyId}{group}");

            ConversionItems.Clear();
            // A response that is not an array leaves the grid empty.
            if (root.ValueKind == JsonValueKind.Array)
            {
                // Items with no displayOrder count as 0 and sort first; ties are broken by item
                // name.
                foreach (var e in root.EnumerateArray().OrderBy(e => Dec(e, "displayOrder")).ThenBy(e => Str(e, "itemName")))
                {
                    ConversionItems.Add(new ItemConversionRow
                    {
                        StockItemId = Id(e, "stockItemId"),
                        ItemName = Str(e, "itemName"),
                        GroupName = Str(e, "groupName"),
                        IsFavourite = Bool(e, "isFavourite"),
                        ItemType = ItemTypeOf(e),
                        PcsInBox = Dec(e, "pcsInBox"),
                        PackingType = Str(e, "packingType"),
                        BundleWeight = Dec(e, "bundleWeight"),
                        Uom = Str(e, "uom"),
                        PcsInKg = Dec(e, "pcsInKg"),
                        MinOrderLevel = Dec(e, "minOrderLevel"),
                        StandardCostRate = Dec(e, "standardCostRate"),
                        DisplayOrder = Dec(e, "displayOrder"),
                    });
                }
            }

            StatusMessage = $"{ConversionItems.Count} items. Set Item Type to Raw Material / Finished Good to place an item on the stock sheet.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task SaveConversionAsync()
    {
        // An empty grid returns without a message.
        if (CompanyId == Guid.Empty || ConversionItems.Count == 0) return;

        // Checks every row, not just edited ones, because every row is posted.
        if (ConversionItems.Any(i => i.PcsInBox < 0 || i.BundleWeight < 0 || i.PcsInKg < 0 || i.MinOrderLevel < 0 || i.StandardCostRate < 0))
        {
            ErrorMessage = "Packing figures, re-order level and cost rate cannot be negative.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Posts all rows. Null packing type or unit goes out as an empty string, and
            // displayOrder is cut to an int, so 2.7 becomes 2.
            await ErpApi.PostAsync(Http, "api/v1/daily-tracking/conversion-matrix", new
            {
                companyId = CompanyId,
                items = ConversionItems.Select(i => new
                {
                    stockItemId = i.StockItemId,
                    isFavourite = i.IsFavourite,
                    itemType = i.ItemType,
                    pcsInBox = i.PcsInBox,
                    packingType = i.PackingType ?? string.Empty,
                    bundleWeight = i.BundleWeight,
                    uom = i.Uom ?? string.Empty,
                    pcsInKg = i.PcsInKg,
                    minOrderLevel = i.MinOrderLevel,
                    standardCostRate = i.StandardCostRate,
                    displayOrder = (int)i.DisplayOrder,
                }).ToList(),
            });

            StatusMessage = $"Saved settings for {ConversionItems.Count} items.";
            // Reloads the sheet because item types decide which items appear on it. The nested
            // call clears IsLoading before this method's own finally block runs.
            await LoadSheetAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void OpenRegister() => RequestOpenRegister?.Invoke();

    [RelayCommand]
    public void Close() => RequestClose?.Invoke();

    /// <summary>
    /// A missing or non-string property gives an empty string.
    /// </summary>
    private static string Str(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;
    /// <summary>
    /// Non-number values give 0. GetDecimal throws for numbers that decimal cannot hold, and the
    /// calling load's catch then reports it.
    /// </summary>
    private static decimal Dec(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : 0;
    /// <summary>
    /// Only a JSON true counts; false, strings, numbers and a missing property all give false.
    /// </summary>
    private static bool Bool(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A missing, non-string or unparseable id gives Guid.Empty.
    /// </summary>
    private static Guid Id(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String && Guid.TryParse(v.GetString(), out var g) ? g : Guid.Empty;

    /// <summary>ItemType may arrive as the enum name or its number; normalise to the name the picker holds.</summary>
    private static string ItemTypeOf(JsonElement e)
    {
        // The result is always one of the three ItemTypes strings. Any unknown string, any number
        // other than 1 or 2, a missing property and any other JSON kind all map to "Other".
        // GetInt32 throws on a non-integer number such as 1.5.
        if (!e.TryGetProperty("itemType", out var v)) return "Other";

        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() is "RawMaterial" or "FinishedGood" ? v.GetString() : "Other",
            JsonValueKind.Number => v.GetInt32() switch
            {
                1 => "RawMaterial",
                2 => "FinishedGood",
                _ => "Other",
            },
            _ => "Other",
        };
    }
}
