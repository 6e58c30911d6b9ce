/*
 * Backs two production tabs for the active company: a per-day entry list and a month-by-item
 * matrix, both read from and saved to the daily-tracking HTTP endpoints. InitializeAsync fills the
 * group picker, then loads the entries and then the matrix. Changing the date, group or key-items
 * filters reloads the matching tab through the generated change hooks. Each entry row and matrix
 * cell reports its edits upward, so totals update live. Both save commands post to the server and
 * then reload, because only a fresh read shows what the server actually stored.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.AddOns.DailyTracking.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The By Entry / By Item Matrix tabs that enter and review daily produced
/// quantity &amp; value per entry group.
/// </summary>
public partial class DailyProductionViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies the HttpClient used for every endpoint call and the item-group lookup.
    /// </summary>
    private readonly IElraTroClient _client;
    /// <summary>
    /// Read on every CompanyId access, so a company switched in settings applies to the next call.
    /// </summary>
    private readonly ISettingsStore _settings;

    public DailyProductionViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;

        // Year 2000 only supplies a valid date; only the month name, in the current UI culture, is
        // kept. Month m sits at index m-1.
        Months = Enumerable.Range(1, 12)
            .Select(m => new ChoiceItem<int>(m,
                new DateTime(2000, m, 1).ToString("MMMM", CultureInfo.CurrentUICulture)))
            .ToList();
        // Writing the backing field sets the current month without raising a change notification
        // during construction.
        _selectedMonth = Months[DateTime.Today.Month - 1];
        // Lists 2021 through the current year, newest first; the count is the current year minus
        // 2020.
        Years = Enumerable.Range(2021, DateTime.Today.Year - 2020)
            .Reverse().ToList();
        _selectedYear = DateTime.Today.Year;
    }

    /// <summary>
    /// A missing setting becomes Guid.Empty, which every load and save treats as "no company" and
    /// returns early.
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;
    private HttpClient Http => _client.HttpClient;

    /// <summary>
    /// Raised only by GoBack; the host decides how to close.
    /// </summary>
    public event Action? RequestClose;

    /// <summary>Raised once the matrix's columns and rows are replaced; the view rebuilds its grid.</summary>
    public event Action? MatrixRebuilt;

    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private DateTime? _productionDate = DateTime.Today;
    /// <summary>
    /// An Id of Guid.Empty means no group filter.
    /// </summary>
    [ObservableProperty] private PickerItem? _selectedGroup;
    [ObservableProperty] private bool _keyItemsOnly = true;
    /// <summary>
    /// Separate from KeyItemsOnly, so the two tabs filter independently.
    /// </summary>
    [ObservableProperty] private bool _matrixKeyItemsOnly;
    [ObservableProperty] private decimal _totalProduced;
    [ObservableProperty] private decimal _totalProductionValue;
    [ObservableProperty] private ChoiceItem<int>? _selectedMonth;
    [ObservableProperty] private int _selectedYear;
    [ObservableProperty] private decimal _monthTotal;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;

    public ObservableCollection<PickerItem> Groups { get; } = new();
    public ObservableCollection<DailyProductionEntryRow> Entries { get; } = new();
    public IReadOnlyList<ChoiceItem<int>> Months { get; }
    public IReadOnlyList<int> Years { get; }
    public List<DailyProductionMatrixColumnDto> MatrixColumns { get; private set; } = new();
    public ObservableCollection<DailyProductionMatrixRow> MatrixRows { get; } = new();
    public string MatrixHint => "Correct any day's quantity in its cell, then Save Matrix.";

    public async Task InitializeAsync(int tab)
    {
        SelectedTabIndex = tab;
        // Stops before any request when no company is active; the group picker stays empty.
        if (CompanyId == Guid.Empty)
        {
            ErrorMessage = "Select a company first (Companies > Companies).";
            return;
        }
        try
        {
            Groups.Clear();
            // The Guid.Empty entry stands for all groups; the load then omits stockItemGroupId.
            Groups.Add(new PickerItem(Guid.Empty, "(All groups)"));
            foreach (var g in (await _client.Inventory.GetItemGroupsAsync(CompanyId)).OrderBy(g => g.Name))
                Groups.Add(new PickerItem(g.Id, g.Name));
        }
        catch { /* the entry still works without the group filter */ }
        // Writing the field skips OnSelectedGroupChanged, which would start a second
        // LoadEntriesAsync alongside the awaited one below.
        _selectedGroup = Groups.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedGroup));

        await LoadEntriesAsync();
        // The By Item Matrix tab renders on open with the current month/year.
        await LoadMatrixAsync();
    }

    /// <summary>
    /// Each filter change starts a reload without awaiting it; LoadEntriesAsync catches its own
    /// request errors into ErrorMessage.
    /// </summary>
    partial void OnProductionDateChanged(DateTime? value) => _ = LoadEntriesAsync();
    partial void OnSelectedGroupChanged(PickerItem? value) => _ = LoadEntriesAsync();
    partial void OnKeyItemsOnlyChanged(bool value) => _ = LoadEntriesAsync();
    partial void OnMatrixKeyItemsOnlyChanged(bool value) => _ = LoadMatrixAsync();

    [RelayCommand]
    public void GoBack() => RequestClose?.Invoke();

    // ---------------------------------------------------------------- daily entry

    public async Task LoadEntriesAsync()
    {
        if (CompanyId == Guid.Empty) return;
        // A null date falls back to today; for example, 5 March 2024 is sent as 2024-03-05.
        var date = (ProductionDate ?? DateTime.Today).ToString("yyyy-MM-dd");
        // The group parameter is added only for a real group; "(All groups)" leaves it out.
        var group = SelectedGroup is { } g && g.Id != Guid.Empty ? $"&stockItemGroupId={g.Id}" : string.Empty;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var summary = await ErpApi.GetAsync<DailyProductionDateSummaryDto>(Http,
                $"api/v1/daily-tracking/production-daily?companyId={CompanyId}&date={date}&onlyFavourites={(KeyItemsOnly ? "true" : "false")}{group}");
            Entries.Clear();
            foreach (var item in summary.Items)
            {
                var row = new DailyProductionEntryRow(item);
                // Any property change on a row, whether quantity, notes or favourite, recomputes
                // both totals.
                row.PropertyChanged += (_, _) => RecalcEntries();
                Entries.Add(row);
            }
            RecalcEntries();
            // Blank status means items were found.
            StatusMessage = Entries.Count == 0 ? "No finished items found." : string.Empty;
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void RecalcEntries()
    {
        // Totals come from the current rows, so they reflect unsaved edits.
        TotalProduced = Entries.Sum(e => e.QuantityProduced);
        TotalProductionValue = Entries.Sum(e => e.ProductionValue);
    }

    [RelayCommand]
    public async Task SaveProductionAsync()
    {
        if (CompanyId == Guid.Empty) return;
        // A null date saves to today, the same fallback the load uses.
        var date = DateOnly.FromDateTime(ProductionDate ?? DateTime.Today);
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Every visible row is posted, whether or not it was edited.
            await ErpApi.PostAsync<DailyProductionDateSummaryDto>(Http, "api/v1/daily-tracking/production-daily",
                new SaveDailyProductionDateCommand(CompanyId, date,
                    Entries.Select(e => new SaveDailyProductionDateItemInput(e.StockItemId, e.QuantityProduced, e.Notes)).ToList()));
            IsBusy = false;
            // The save answers with every item of the day; the list is read again with its filters.
            await LoadEntriesAsync();
            // Set after the reload, because LoadEntriesAsync overwrites StatusMessage.
            StatusMessage = $"Saved production for {date:dd-MMM-yyyy}.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task ToggleFavouriteAsync(DailyProductionEntryRow? row)
    {
        if (row == null || CompanyId == Guid.Empty) return;
        try
        {
            // Sends the flipped flag; the row changes only after the call succeeds, so a failure
            // leaves the star as it was.
            await ErpApi.PostAsync(Http, "api/v1/daily-tracking/toggle-favourite",
                new ToggleItemFavouriteCommand(CompanyId, row.StockItemId, !row.IsFavourite));
            row.IsFavourite = !row.IsFavourite;
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
    }

    // ---------------------------------------------------------------- monthly matrix

    [RelayCommand]
    public async Task LoadMatrixAsync()
    {
        // Also waits for a month to be chosen; the constructor normally preselects the current
        // month.
        if (CompanyId == Guid.Empty || SelectedMonth == null) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var matrix = await ErpApi.GetAsync<DailyProductionMatrixDto>(Http,
                $"api/v1/daily-tracking/production-matrix?companyId={CompanyId}&year={SelectedYear}&month={SelectedMonth.Value}&onlyFavourites={(MatrixKeyItemsOnly ? "true" : "false")}");
            // Columns are replaced before rows are built, because each row's cells follow this
            // column order.
            MatrixColumns = matrix.Columns;
            MatrixRows.Clear();
            // An item with no quantity recorded for a day gets a cell of 0 from GetValueOrDefault.
            foreach (var r in matrix.Rows)
            {
                // Cells follow MatrixColumns' order: the view binds Cells[i] to column i.
                var row = new DailyProductionMatrixRow(r.Date, r.DateFormatted, MatrixColumns
                    .Select(c => new DailyProductionMatrixCell(c.StockItemId, r.QuantitiesByItem.GetValueOrDefault(c.StockItemId)))
                    .ToList());
                // Edits in a cell raise the row's Total, which triggers a recount of the month
                // total across all rows.
                row.PropertyChanged += (_, _) => MonthTotal = MatrixRows.Sum(x => x.Total);
                MatrixRows.Add(row);
            }
            // The starting total is the server's grand total; after that, edits recompute it from
            // the rows.
            MonthTotal = matrix.GrandTotalProduction;
            // Raised only after a successful load, once the columns and rows are both in place.
            MatrixRebuilt?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task SaveMatrixAsync()
    {
        // A cell is sent only if its quantity differs from Original; for example, 4 typed to 6 is
        // sent, and 4 typed to 6 then back to 4 is not. With no edits, an empty list is still
        // posted.
        if (CompanyId == Guid.Empty) return;
        // Only the cells typed over are sent.
        var cells = MatrixRows
            .SelectMany(r => r.Cells.Where(c => c.Quantity != c.Original)
                .Select(c => new SaveDailyProductionCellInput(r.Date, c.StockItemId, c.Quantity)))
            .ToList();
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await ErpApi.PostAsync<bool>(Http, "api/v1/daily-tracking/production-matrix",
                new SaveDailyProductionBulkCommand(CompanyId, cells));
            IsBusy = false;
            // The save answers only true/false, so the matrix is read again to show what is stored.
            await LoadMatrixAsync();
            // The count is taken from the posted list, after the reload has replaced the cells.
            StatusMessage = $"Saved {cells.Count} matrix cell(s).";
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/// <summary>One finished item's production on the entry day.</summary>
public partial class DailyProductionEntryRow : ObservableObject
{
    /// <summary>
    /// Writes the backing fields so no notifications fire while the row is being built.
    /// </summary>
    public DailyProductionEntryRow(DailyProductionDateItemDto item)
    {
        StockItemId = item.StockItemId;
        ItemName = item.ItemName;
        GroupName = item.GroupName;
        CostRate = item.CostRate;
        _isFavourite = item.IsFavourite;
        _quantityProduced = item.QuantityProduced;
        _notes = item.Notes;
    }

    public Guid StockItemId { get; }
    public string ItemName { get; }
    public string? GroupName { get; }
    public decimal CostRate { get; }

    /// <summary>
    /// Changing the flag also refreshes the star shown by FavouriteMark.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FavouriteMark))]
    private bool _isFavourite;

    /// <summary>
    /// Changing the quantity also refreshes ProductionValue.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProductionValue))]
    private decimal _quantityProduced;

    [ObservableProperty] private string? _notes;

    public string FavouriteMark => IsFavourite ? "★" : "☆";
    /// <summary>
    /// Rounds to 2 decimals, away from zero; for example, 3 × 12.345 = 37.035 becomes 37.04.
    /// </summary>
    public decimal ProductionValue => Math.Round(QuantityProduced * CostRate, 2, MidpointRounding.AwayFromZero);
}

/// <summary>One day of the monthly matrix: a cell per item column and the day's total.</summary>
public partial class DailyProductionMatrixRow : ObservableObject
{
    /// <summary>
    /// Hooks every cell so any quantity edit raises this row's Total.
    /// </summary>
    public DailyProductionMatrixRow(DateOnly date, string dateLabel, List<DailyProductionMatrixCell> cells)
    {
        Date = date;
        DateLabel = dateLabel;
        Cells = cells;
        foreach (var c in cells) c.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Total));
    }

    public DateOnly Date { get; }
    public string DateLabel { get; }
    public List<DailyProductionMatrixCell> Cells { get; }
    public decimal Total => Cells.Sum(c => c.Quantity);
}

/// <summary>One item's quantity on one day of the matrix; Original is what the server holds.</summary>
public partial class DailyProductionMatrixCell : ObservableObject
{
    public DailyProductionMatrixCell(Guid stockItemId, decimal quantity)
    {
        StockItemId = stockItemId;
        // Fixed at load time; SaveMatrixAsync compares Quantity against it to find edited cells.
        Original = quantity;
        _quantity = quantity;
    }

    public Guid StockItemId { get; }
    public decimal Original { get; }

    [ObservableProperty] private decimal _quantity;
}
