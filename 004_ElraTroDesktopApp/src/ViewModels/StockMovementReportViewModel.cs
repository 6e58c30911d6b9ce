using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Reports.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Stock movement — one row per stock item: opening / inward / outward /
/// closing with quantity and value, turnover, stock days, last sold and a
/// fast/medium/slow/non-moving class. Export / print reuse the same file
/// pipeline as the other screens.
/// </summary>
public partial class StockMovementReportViewModel : ViewModelBase, IKeyboardScreen
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    /// <summary>Every line the last load returned — the item / class filter
    /// works over this set without another round-trip.</summary>
    private List<StockMovementLineDto> _allLines = new();

    /// <summary>
    /// The range defaults to the first of the current month through now.
    /// </summary>
    [ObservableProperty] private DateTimeOffset _fromDate = new(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
    [ObservableProperty] private DateTimeOffset _toDate = DateTimeOffset.Now;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private StockMovementDto? _reportData;

    /// <summary>Stock item picker — "(All items)" plus one entry per item in the result.</summary>
    [ObservableProperty] private ItemChoice? _selectedItem;

    /// <summary>Fast / Medium / Slow / Non-moving — and "All classes".</summary>
    public const string AllClasses = "All classes";

    [ObservableProperty] private string _selectedClass = AllClasses;
    public static IReadOnlyList<string> ClassChoices { get; } = new[] { AllClasses, "Fast", "Medium", "Slow", "Non-moving" };

    public ObservableCollection<StockMovementLineDto> Lines { get; } = new();
    public ObservableCollection<ItemChoice> ItemChoices { get; } = new();

    // Totals of the filtered (visible) result.
    [ObservableProperty] private string _totalInward = "-";
    [ObservableProperty] private string _totalOutward = "-";
    [ObservableProperty] private string _totalCost = "-";
    [ObservableProperty] private string _totalProfit = "-";
    [ObservableProperty] private string _totalMargin = "-";
    [ObservableProperty] private string _totalClosing = "-";

    [ObservableProperty] private string _rowsText = string.Empty;

    /// <summary>Raised when the screen should close.</summary>
    public event Action? RequestClose;

    /// <summary>
    /// Raised when the user clicks a stock item — asks the shell to open the
    /// Stock Query screen for that item (a read-only look at one item's
    /// register). A click target, not an edit, so the stock page stays
    /// read-only.
    /// </summary>
    public event Action<Guid>? RequestOpenStockQuery;

    public StockMovementReportViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    // Export headers: Stock Item / Group / Unit, opening / inward / outward /
    // closing quantity and value, profit, plus the movement figures and class.
    // ReSharper disable once InconsistentNaming — header text, not an identifier.
    private static readonly string[] ExportHeaders =
    {
        "Stock Item", "Group", "Unit",
        "Opening Qty", "Opening Value",
        "Inward Qty", "Inward Value",
        "Outward Qty", "Outward Value",
        "Closing Qty", "Closing Value",
        "Profit", "Profit %",
        "Turnover", "Days of Stock", "Last Sold", "Class"
    };

    [RelayCommand]
    private async Task ExportCsvAsync() => await ExportAsync(ReportFiles.Kind.Csv);

    [RelayCommand]
    private async Task ExportExcelAsync() => await ExportAsync(ReportFiles.Kind.Excel);

    [RelayCommand]
    private async Task PrintAsync() => await ExportAsync(ReportFiles.Kind.Print);

    private Task ExportAsync(ReportFiles.Kind kind)
        => ScreenExport.RunAsync(kind, "Stock Movement",
            ScreenExport.Period(FromDate, ToDate),
            ExportHeaders,
            Lines.Select(Row).ToList(),
            s => StatusMessage = s, e => ErrorMessage = e,
            ("Inward", TotalInward), ("Outward", TotalOutward), ("Profit", TotalProfit),
            ("Margin", TotalMargin), ("Closing", TotalClosing));

    /// <summary>The filtered result as exportable cells, aligned with
    /// <see cref="ExportHeaders"/>.</summary>
    private static object[] Row(StockMovementLineDto l) =>
    [
        l.ItemName, l.StockGroupName ?? string.Empty, l.UnitSymbol ?? string.Empty,
        l.OpeningQty, l.OpeningValue,
        l.InwardQty, l.InwardValue,
        l.OutwardQty, l.OutwardValue,
        l.ClosingQty, l.ClosingValue,
        l.ProfitValue, l.ProfitPercent,
        l.TurnoverRatio, l.StockDays, l.LastOutwardDate, l.MovementClass ?? string.Empty
    ];

    /// <summary>The active company from settings — stored as a Guid or as its
    /// text; empty when none is set.</summary>
    private Guid GetCompanyId()
    {
        // The id is tried first as a stored Guid and then as text. Anything unparsable counts as
        // no company.
        if (_settings.Get<Guid?>("ActiveCompanyId", null) is { } g) return g;
        return Guid.TryParse(_settings.Get<string>("ActiveCompanyId", null), out var p) ? p : Guid.Empty;
    }

    [RelayCommand]
    public async Task LoadReportAsync()
    {
        var companyId = GetCompanyId();
        // Without an active company the load does nothing and shows no message.
        if (companyId == Guid.Empty) return;

        // Only the calendar dates are compared, so times of day on the same date never count as a
        // reversed range.
        if (FromDate.Date > ToDate.Date)
        {
            ErrorMessage = "The From date is after the To date.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var result = await _client.Reports.GetStockMovementAsync(
                companyId, DateOnly.FromDateTime(FromDate.DateTime), DateOnly.FromDateTime(ToDate.DateTime));
            ReportData = result;
            // A result with null Lines is shown as empty rather than failing.
            SetLines(result.Lines ?? Array.Empty<StockMovementLineDto>());
        }
        catch (Exception ex)
        {
            // The earlier ReportData and rows stay on screen when a load fails.
            ErrorMessage = $"Failed to load stock movement report: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Loads a result, rebuilds the item picker and re-applies the
    /// filters.</summary>
    public void SetLines(IReadOnlyList<StockMovementLineDto> lines)
    {
        // The list is copied so later filtering never depends on the caller's collection.
        _allLines = lines.ToList();

        var keep = SelectedItem?.Id;
        ItemChoices.Clear();
        ItemChoices.Add(new ItemChoice(null, "(All items)"));
        foreach (var l in _allLines.OrderBy(l => l.ItemName, StringComparer.OrdinalIgnoreCase))
            ItemChoices.Add(new ItemChoice(l.StockItemId, l.ItemName));
        // The previous item selection survives a reload only if that item is still in the new
        // result; otherwise the picker falls back to "(All items)". The Id is captured before
        // Clear because clearing can null SelectedItem through the binding.
        SelectedItem = ItemChoices.FirstOrDefault(c => c.Id == keep) ?? ItemChoices[0];

        ApplyFilter();
    }

    /// <summary>One item picker entry — a null Id stands for all items.</summary>
    public sealed record ItemChoice(Guid? Id, string Name);

    partial void OnSelectedItemChanged(ItemChoice? value) => ApplyFilter();
    partial void OnSelectedClassChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        IEnumerable<StockMovementLineDto> filtered = _allLines;
        // A null Id is the "(All items)" entry, so only a real item Id narrows the set.
        if (SelectedItem?.Id is { } id)
            filtered = filtered.Where(l => l.StockItemId == id);
        if (SelectedClass != AllClasses)
            filtered = filtered.Where(l => l.MovementClass == SelectedClass);

        // The filter is materialised once, so the rows and every total below come from the same
        // snapshot.
        var lines = filtered.ToList();

        Lines.Clear();
        foreach (var l in lines) Lines.Add(l);

        var inward = lines.Sum(l => l.InwardQty);
        var outward = lines.Sum(l => l.OutwardQty);
        // Null and empty unit symbols count as the same unit here, so a mix of unitless lines
        // still counts as one unit. With two distinct symbols the quantity part is dropped,
        // because adding kilograms to pieces gives a meaningless figure.
        var unitOfAll = lines.Select(l => l.UnitSymbol ?? string.Empty.ToString()).Distinct().Count() <= 1;
        var unit = unitOfAll ? lines.FirstOrDefault()?.UnitSymbol : null;

        // Value columns are always money (₹); the quantity part is shown only
        // when every visible line shares one unit.
        var inwardValue = lines.Sum(l => l.InwardValue);
        var outwardValue = lines.Sum(l => l.OutwardValue);
        TotalInward = $"{(unitOfAll ? MovementAnalysisViewModel.Qty(inward, unit) + "  ·  " : string.Empty)}₹ {MovementAnalysisViewModel.Money(inwardValue)}";
        TotalOutward = $"{(unitOfAll ? MovementAnalysisViewModel.Qty(outward, unit) + "  ·  " : string.Empty)}₹ {MovementAnalysisViewModel.Money(outwardValue)}";

        // Cost of the goods that went out.
        var costValue = lines.Sum(l => l.CostValue);
        // The profit of the goods that went out; the margin is taken on the
        // outward value.
        var profitValue = lines.Sum(l => l.ProfitValue);
        TotalCost = $"₹ {MovementAnalysisViewModel.Money(costValue)}";
        TotalProfit = $"₹ {MovementAnalysisViewModel.Money(profitValue)}";
        // The margin is the total profit over the total outward value, not an average of line
        // percentages. For example, 250 profit on 1,000 outward gives "25.00%". With no outward
        // value it shows "-" instead of dividing by zero.
        TotalMargin = outwardValue == 0 ? "-" : $"{Math.Round(profitValue / outwardValue * 100m, 2, MidpointRounding.AwayFromZero):N2}%";

        var closingQty = lines.Sum(l => l.ClosingQty);
        var closingValue = lines.Sum(l => l.ClosingValue);
        TotalClosing = $"{(unitOfAll ? MovementAnalysisViewModel.Qty(closingQty, unit) + "  ·  " : string.Empty)}₹ {MovementAnalysisViewModel.Money(closingValue)}";
        // The count is empty before anything is loaded. It reads "12 items" when no filter narrows
        // the set, and "3 of 12 items" when one does.
        RowsText = _allLines.Count == 0 ? string.Empty
                 : lines.Count == _allLines.Count ? $"{lines.Count:N0} items"
                 : $"{lines.Count:N0} of {_allLines.Count:N0} items";
    }

    /// <summary>Click on a stock item — asks the shell to open the Stock Query
    /// screen for it, read-only. Click targets are navigation, not edits, so
    /// the stock page stays read-only.</summary>
    [RelayCommand]
    public void OpenStockQuery(StockMovementLineDto? line)
    {
        // Lines with an empty item id are not clickable targets.
        if (line is not null && line.StockItemId != Guid.Empty)
            RequestOpenStockQuery?.Invoke(line.StockItemId);
    }

    /// <summary>
    /// Opens the Movement Analysis screen for the report's current period and
    /// item filter.
    /// </summary>
    [RelayCommand]
    public async Task OpenAnalysisAsync()
    {
        // This uses the same date guard as loading, so the analysis never opens on a reversed
        // range.
        if (FromDate.Date > ToDate.Date)
        {
            ErrorMessage = "The From date is after the To date.";
            return;
        }
        await Views.MovementAnalysisWindow.ShowAsync(
            new MovementAnalysisViewModel(_client, _settings), FromDate, ToDate, SelectedItem?.Id, null,
            openItem: id => RequestOpenStockQuery?.Invoke(id));
    }

    /// <summary>The shell listens for this and opens the named report with the
    /// optional pass-through range — used by the drill-in vouchers view.</summary>
    public event Action<ReportDefinition, DateTimeOffset?, DateTimeOffset?>? RequestOpenSubReport;

    /// <summary>
    /// Inward / outward vouchers that moved one item, for the period this
    /// report is showing — the vouchers screen opens on the same range.
    /// </summary>
    public void OpenMovementVouchers(StockMovementLineDto? line, bool inward)
    {
        // Lines with no real item have no vouchers to open.
        if (line is null || line.StockItemId == Guid.Empty) return;

        var def = new ReportDefinition(
            "stock-movement-vouchers",
            (inward ? "Inward" : "Outward") + " Vouchers — " + line.ItemName,
            "Inventory",
            inward ? "Every voucher that brought this item in during the period"
                   : "Every voucher that took this item out during the period",
            $"reports/stock-movement-vouchers/{line.StockItemId}",
            ReportParams.Period,
            $"isInward={(inward ? "true" : "false")}");
        RequestOpenSubReport?.Invoke(def, FromDate, ToDate);
    }

    [RelayCommand]
    public void Close() => RequestClose?.Invoke();

    /// <summary>
    /// Keyboard shortcuts for the screen.
    ///   Escape — close.
    ///   F5     — refresh, re-reads the period.
    ///   F6     — opens the Movement Analysis screen.
    /// </summary>
    public bool HandleKey(Avalonia.Input.Key key, Avalonia.Input.KeyModifiers modifiers, bool inTextInput)
    {
        switch (key)
        {
            case Avalonia.Input.Key.Escape:   Close(); return true;
            // The load is started but not awaited, so the key handler returns at once. Its
            // failures are reported through ErrorMessage.
            case Avalonia.Input.Key.F5:       _ = LoadReportAsync(); return true;
            case Avalonia.Input.Key.F6:       _ = OpenAnalysisAsync(); return true;
            default:                          return false;
        }
    }
}
