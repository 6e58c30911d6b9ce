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
using BranoRel.Application.Features.Inventory.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class StockQueryViewModel : ViewModelBase, IKeyboardScreen
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private int _queryVersion;

    [ObservableProperty]
    private string? _statusMessage;

    /// <inheritdoc />
    [ObservableProperty]
    private bool _isLoading;

    /// <inheritdoc />
    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// The query period — from/to the ₹ value, quantity and rate are derived. Changing
    /// them re-runs the query.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? _fromDate = new(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));

    [ObservableProperty]
    private DateTimeOffset? _toDate = new(DateTime.Today);

    [ObservableProperty]
    private StockItemDto? _selectedStockItem;

    [ObservableProperty]
    private StockItemQueryDto? _queryResult;

    public StockQueryViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    private static readonly string[] ExportHeaders =
        ["Section", "Date / Figure", "Voucher No.", "Particulars", "Quantity", "Rate", "Amount"];

    /// <summary>The query, flattened: balance, then inward and outward lines.</summary>
    internal static List<object[]?> Rows(StockItemQueryDto q)
    {
        // Row order matters to the export: three current-state summary rows, then the five period
        // rows only when a period exists, then inward lines before outward lines, all sharing the
        // seven ExportHeaders columns.
        var r = new List<object[]?>
        {
            new object[] { "Summary", "Current Stock", null, q.UnitSymbol ?? string.Empty, q.CurrentStockQty, q.AverageCost, q.CurrentStockValue },
            new object[] { "Summary", "Avg. Sales Rate (period)", null, null, null, q.SalesRate, null },
            new object[] { "Summary", (q.IsManufactured ? "Mfg / material cost rate" : "Purchase rate") + " (" + q.CostRateBasis + ")", null, null, null, q.CostRate, null },
        };

        if (q.Period is { } p)
        {
            r.Add(new object[] { "Summary", "Opening", null, null, p.OpeningQty, null, p.OpeningValue });
            r.Add(new object[] { "Summary", "Inward", null, null, p.InwardQty, null, p.InwardValue });
            r.Add(new object[] { "Summary", "Outward", null, null, p.OutwardQty, null, p.OutwardValue });
            r.Add(new object[] { "Summary", "Closing", null, null, p.ClosingQty, null, p.ClosingValue });
            // Gross profit percent is placed in the Rate column and the amount in Amount, which is
            // why the label names where the percent appears.
            r.Add(new object[] { "Summary", "Gross profit (% of sales in Rate)", null, null, null, p.GrossProfitPercent, p.GrossProfit });
        }

        // Unlike the on-screen collections, these sequences are enumerated without a null check,
        // so a result with null RecentPurchases or RecentSales would throw here.
        r.AddRange(q.RecentPurchases.Select(x =>
            (object[]?)new object[] { "Inward", x.VoucherDate, x.VoucherNumber, x.PartyName ?? string.Empty, x.Quantity, x.Rate, x.Amount }));
        r.AddRange(q.RecentSales.Select(x =>
            (object[]?)new object[] { "Outward", x.VoucherDate, x.VoucherNumber, x.PartyName ?? string.Empty, x.Quantity, x.Rate, x.Amount }));
        return r;
    }

    /// <summary>
    /// Without a query result there is nothing to export, so the user is asked to pick
    /// an item first.
    /// </summary>
    private Task ExportAsync(ReportFiles.Kind kind)
    {
        var q = QueryResult;
        // PickFirst returns a completed task so the command finishes immediately with a status
        // message instead of an error.
        if (q is null) return PickFirst();

        return ScreenExport.RunAsync(kind, $"Stock Query - {q.StockItemName}",
            ScreenExport.Period(FromDate, ToDate), ExportHeaders, Rows(q),
            s => StatusMessage = s, e => ErrorMessage = e);
    }

    private Task PickFirst()
    {
        StatusMessage = "Pick an item first.";
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task ExportCsvAsync() => ExportAsync(ReportFiles.Kind.Csv);

    [RelayCommand]
    private Task ExportExcelAsync() => ExportAsync(ReportFiles.Kind.Excel);

    [RelayCommand]
    private Task PrintAsync() => ExportAsync(ReportFiles.Kind.Print);

    /// <summary>
    /// A stock point and a flow over a period are different things, so the panel always
    /// says which period its figures belong to — beside them, not in a caption elsewhere.
    /// </summary>
    public StockItemPeriodMovementDto? Period => QueryResult?.Period;
    public bool HasPeriod => Period is not null;

    public string PeriodText => FromDate is { } f && ToDate is { } t
        ? $"{f:dd-MMM-yyyy} to {t:dd-MMM-yyyy}"
        : string.Empty;

    /// <summary>
    /// Inward and outward are labelled by what they physically contain, not by how the
    /// lines happen to be ordered.
    /// </summary>
    public string InwardTitle => $"Inward — purchases & production ({RecentPurchases.Count})";
    public string OutwardTitle => $"Outward — sales & consumption ({RecentSales.Count})";

    /// <summary>
    /// Purchase rate for a bought item, manufacturing cost for a made one.
    /// </summary>
    public string CostRateTitle =>
        QueryResult?.IsManufactured == true ? "Mfg / material cost rate" : "Purchase rate";

    public string CostRateNote => CostRateNoteFor(QueryResult);

    /// <summary>
    /// The cost rate basis, suffixed with the BOM material rate when it is positive, differs
    /// from the cost rate and the basis is not already a material one.
    /// </summary>
    public static string CostRateNoteFor(StockItemQueryDto? q)
    {
        if (q is null) return string.Empty;

        var note = q.CostRateBasis ?? string.Empty;
        // The BOM note is added only when it tells the user something new: a positive material
        // rate that differs from the cost rate shown, and a basis not already starting with
        // "Material" (ordinal, case-sensitive). For example, basis "Last purchase", CostRate 120
        // and MaterialCostRate 95.5 give "Last purchase · BOM material ₹95.50".
        if (q.MaterialCostRate is { } m && m > 0
            && !note.StartsWith("Material", StringComparison.Ordinal)
            && m != q.CostRate)
        {
            note += $" · BOM material ₹{m:N2}";
        }

        return note;
    }

    private void PeriodChanged()
    {
        OnPropertyChanged(nameof(PeriodText));
        // Changing either date re-runs the query for the selected item; with nothing selected only
        // the period caption is refreshed.
        if (SelectedStockItem is not null)
        {
            // Fire-and-forget: ExecuteQueryAsync handles its own exceptions, so nothing is lost by
            // discarding the task. Overlapping calls are not cancelled; only the latest one sets
            // the result.
            _ = ExecuteQueryAsync(SelectedStockItem.Id);
        }
    }

    partial void OnSelectedStockItemChanged(StockItemDto? value)
    {
        if (value is not null)
        {
            _ = ExecuteQueryAsync(value.Id);
        }
    }

    partial void OnQueryResultChanged(StockItemQueryDto? value)
    {
        // These properties are computed from QueryResult and raise no change notification of their
        // own, so each must be announced here or the bindings go stale.
        OnPropertyChanged(nameof(Period));
        OnPropertyChanged(nameof(HasPeriod));
        OnPropertyChanged(nameof(CostRateTitle));
        OnPropertyChanged(nameof(CostRateNote));
    }

    partial void OnFromDateChanged(DateTimeOffset? value) => PeriodChanged();

    partial void OnToDateChanged(DateTimeOffset? value) => PeriodChanged();

    public ObservableCollection<StockItemDto> StockItems { get; } = new();
    public ObservableCollection<StockTransactionLineDto> RecentPurchases { get; } = new();
    public ObservableCollection<StockTransactionLineDto> RecentSales { get; } = new();

    private Guid GetCompanyId()
    {
        // The id may be stored as a Guid or as its string form; both are read, and Guid.Empty
        // means no company, which every caller treats as "do nothing".
        var id = _settings.Get<Guid?>("ActiveCompanyId", default);
        if (id is { } g) return g;
        return Guid.TryParse(_settings.Get<string>("ActiveCompanyId", default!), out var parsed)
            ? parsed
            : Guid.Empty;
    }

    public async Task InitializeAsync(Guid? initialStockItemId = null)
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        IsLoading = true;
        try
        {
            var items = await _client.Inventory.GetStockItemsAsync(companyId);
            StockItems.Clear();
            foreach (var i in items)
                StockItems.Add(i);

            if (initialStockItemId is not null)
            {
                // Setting SelectedStockItem triggers OnSelectedStockItemChanged, which runs the
                // query; an id not in the list yields null and no query.
                SelectedStockItem = StockItems.FirstOrDefault(s => s.Id == initialStockItemId.Value);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load stock items: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task ExecuteQueryAsync(Guid? stockItemId = null)
    {
        var id = stockItemId ?? SelectedStockItem?.Id;
        if (id is null) return;

        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        if (FromDate is not { } from || ToDate is not { } to)
        {
            ErrorMessage = "Choose the From and To dates.";
            return;
        }
        // Only the calendar dates are compared, so a From and To on the same day pass whatever
        // their time components.
        if (from.Date > to.Date)
        {
            ErrorMessage = "The From date is after the To date.";
            return;
        }

        var version = ++_queryVersion;
        IsLoading = true;
        // A previous error is cleared only once validation passes, so a validation message
        // replaces it but a successful query removes it.
        ErrorMessage = null;
        try
        {
            var result = await _client.Inventory.GetStockQueryAsync(
                companyId, id.Value, DateOnly.FromDateTime(from.Date), DateOnly.FromDateTime(to.Date));
            if (version != _queryVersion) return;
            // QueryResult is set before the collections are refilled, so its change handlers run
            // while RecentPurchases and RecentSales still hold the previous item's lines.
            QueryResult = result;

            RecentPurchases.Clear();
            if (result.RecentPurchases != null)
            {
                foreach (var r in result.RecentPurchases) RecentPurchases.Add(r);
            }

            RecentSales.Clear();
            if (result.RecentSales != null)
            {
                foreach (var r in result.RecentSales) RecentSales.Add(r);
            }

            // The titles include the collection counts, which change only after the refill above.
            OnPropertyChanged(nameof(InwardTitle));
            OnPropertyChanged(nameof(OutwardTitle));
        }
        catch (Exception ex)
        {
            if (version == _queryVersion) ErrorMessage = $"Failed to query stock item: {ex.Message}";
        }
        finally
        {
            if (version == _queryVersion) IsLoading = false;
        }
    }

    /// <summary>
    /// Resolves a voucher number from a transaction row to its id and asks the host to
    /// open that voucher.
    /// </summary>
    [RelayCommand]
    public async Task OpenVoucherByNumberAsync(string? voucherNumber)
    {
        if (string.IsNullOrWhiteSpace(voucherNumber)) return;

        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        try
        {
            // The search is a fuzzy match limited to five results; an exact case-insensitive
            // voucher number match is preferred, otherwise the first result is opened even if its
            // number differs.
            var matches = await _client.Vouchers.GetVouchersAsync(
                companyId, fromDate: null, toDate: null, voucherTypeId: null,
                page: 1, pageSize: 5, searchTerm: voucherNumber.Trim());

            var match = matches.Items.FirstOrDefault(v =>
                            v.VoucherNumber.Equals(voucherNumber.Trim(), StringComparison.OrdinalIgnoreCase))
                        ?? matches.Items.FirstOrDefault();

            // With no match the request is silently ignored and no status is shown.
            if (match is not null)
            {
                RequestOpenVoucher?.Invoke(match.Id);
            }
        }
        catch
        {
            // A failed lookup leaves the query panel open; the operator can try again.
        }
    }

    [RelayCommand]
    public void Close() => RequestClose?.Invoke();

    /// <summary>Raised when the user asks to open a voucher from the query panel.</summary>
    public event Action<Guid>? RequestOpenVoucher;

    /// <inheritdoc />
    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        // Escape dismisses the panel.
        if (key == Key.Escape)
        {
            Close();
            return true;
        }

        return false;
    }

    public event Action? RequestClose;
}
