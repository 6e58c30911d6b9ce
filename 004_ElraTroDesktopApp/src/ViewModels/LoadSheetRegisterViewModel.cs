using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Shared;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>The load sheet register - the filterable list of a company's load sheets, New / Open /
/// Reprint Sheet / Print Slip, over <c>.../companies/{id}/load-sheets</c>. The company is the one
/// chosen at startup; <c>DELETE</c> removes a sheet that is still a <b>draft</b> or
/// <b>cancelled</b>.</summary>
public partial class LoadSheetRegisterViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    /// <summary>The status filter choices - "All" first, then "Open" = every sheet not yet
    /// delivered, then the five states shared with the service.</summary>
    public IReadOnlyList<string> StatusOptions { get; } =
        ["All", "Open (not delivered)", "Draft", "Loaded", "Dispatched",
         "Delivered", "Cancelled"];

    [ObservableProperty] private DateOnly _from;
    [ObservableProperty] private DateOnly _to;
    [ObservableProperty] private string _statusFilter;
    [ObservableProperty] private LoadSheetSummaryRow? _selectedSheet;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>"N sheet(s) · A bills · Qty Q · ₹ total" for the visible list.</summary>
    [ObservableProperty] private string? _totalsText;

    /// <summary>The service's list rows minus the quick search below.</summary>
    public ObservableCollection<LoadSheetSummaryRow> Sheets { get; } = [];

    /// <summary>The last fetch from the service - kept so the quick search can re-filter without a
    /// second round trip.</summary>
    private List<LoadSheetSummaryRow> _all = [];

    /// <summary>Quick search over the loaded page - sheet number / vehicle / driver / route,
    /// client-side, so the typing stays instant.</summary>
    [ObservableProperty] private string _search = string.Empty;

    /// <summary>Asks the hosting window to open the load sheet designer - for a new sheet
    /// (<c>null</c>) or an existing one (its id).</summary>
    public event Action<Guid?>? RequestOpenSheet;

    public LoadSheetRegisterViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
        // The range opens on the last 30 days up to today, inclusive of both ends.
        var today = DateOnly.FromDateTime(DateTime.Today);
        _from = today.AddDays(-30);
        _to = today;
        // The setters of the backing fields are bypassed here, so building the view model never
        // starts a fetch.
        _statusFilter = StatusOptions[0];
    }

    /// <summary>The company for the load sheet books - the one selected at startup;
    /// <see cref="Guid.Empty"/> when none is selected.</summary>
    private Guid CompanyId
    {
        get
        {
            // A missing setting reads as Guid.Empty, which LoadAsync treats as no company.
            var picked = _settings.Get<Guid?>("ActiveCompanyId");
            return picked ?? Guid.Empty;
        }
    }

    private string Base => $"api/v1/companies/{CompanyId}/load-sheets";

    /// <summary>
    /// Every change of the status filter starts a service fetch right away; the task is discarded,
    /// so any failure shows only through ErrorMessage, and a quick second change can race the
    /// first.
    /// </summary>
    partial void OnStatusFilterChanged(string value) => _ = LoadAsync();

    /// <summary>
    /// The quick search only re-filters the cached fetch, so it never calls the service.
    /// </summary>
    partial void OnSearchChanged(string value) => ApplySearch();

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Without a company the URL would hold an empty id, so nothing is fetched.
        if (CompanyId == Guid.Empty) { ErrorMessage = "Open a company first."; return; }
        // The same day for From and To is allowed; only a reversed range is refused.
        if (From > To) { ErrorMessage = "The From date must be on or before the To date."; return; }

        // "Open (not delivered)" = every status from draft up to dispatched; the service takes
        // one status name for that ("open").
        var status = StatusFilter == StatusOptions[0] ? "all" : StatusFilter == StatusOptions[1] ? "open" : StatusFilter;
        IsLoading = true; ErrorMessage = null;
        try
        {
            // The whole result replaces the cache before the search is re-applied, so the totals
            // and visible rows always describe the latest fetch for this date range and status.
            _all = await ErpApi.GetAsync<List<LoadSheetSummaryRow>>(
                _client.HttpClient, $"{Base}?from={From:yyyy-MM-dd}&to={To:yyyy-MM-dd}&status={Uri.EscapeDataString(status)}");
            ApplySearch();
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    /// <summary>Filters the loaded page by the quick search box - number / vehicle / driver /
    /// route, case-insensitive. Kept client-side so typing needs no service round trip.</summary>
    private void ApplySearch()
    {
        // Blank or whitespace-only search text matches every row.
        var q = (Search ?? string.Empty).Trim();
        var keep = SelectedSheet?.Id;
        Sheets.Clear();
        foreach (var s in _all.Where(s => q.Length == 0
                 || s.Number.Contains(q, StringComparison.OrdinalIgnoreCase)
                 || (s.VehicleNumber?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                 || (s.DriverName?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                 || (s.RouteName?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)))
            Sheets.Add(s);
        // The selection is matched by id across the rebuilt list, so a sheet hidden by the search
        // or dropped by a reload leaves nothing selected rather than a stale row.
        SelectedSheet = Sheets.FirstOrDefault(s => keep == s.Id);

        // Totals for the visible rows, so the range reads as one number set without summing by hand.
        TotalsText = $"{Sheets.Count} sheet(s) · {Sheets.Sum(s => s.TotalBills)} bills · Qty {LoadSheetFormat.Qty(Sheets.Sum(s => s.TotalQuantity))} · ₹ {LoadSheetFormat.Amt(Sheets.Sum(s => s.TotalAmount))}";
    }

    /// <summary>A fresh sheet designer.</summary>
    [RelayCommand]
    public void NewSheet() => RequestOpenSheet?.Invoke(null);

    /// <summary>Opens a sheet in the designer - the row passed in, else the selection.</summary>
    [RelayCommand]
    public void OpenSheet(LoadSheetSummaryRow? row)
    {
        row ??= SelectedSheet;
        if (row is not null) RequestOpenSheet?.Invoke(row.Id);
    }

    /// <summary>Print-views a sheet - fetches the full data (the list rows carry no lines) and
    /// hands it to the HTML print view. Works for a sheet of any status - the print is a
    /// read-only view, not an edit.</summary>
    [RelayCommand]
    public Task PrintSheetAsync(LoadSheetSummaryRow? row) => PrintCoreAsync(row, false);

    /// <summary>Print-views a sheet's invoice list - one row per bill, with the signed-in
    /// user's name on the print.</summary>
    [RelayCommand]
    public Task PrintInvoiceListAsync(LoadSheetSummaryRow? row) => PrintCoreAsync(row, true);

    private async Task PrintCoreAsync(LoadSheetSummaryRow? row, bool invoiceList)
    {
        row ??= SelectedSheet;
        if (row is null) { ErrorMessage = "Pick a load sheet first."; return; }
        try
        {
            // The list rows carry no lines, so the full sheet is fetched again on every print.
            var full = await ErpApi.GetAsync<LoadSheetData>(_client.HttpClient, $"{Base}/{row.Id}");
            var company = _settings.Get<string>("ActiveCompanyName");
            var path = invoiceList
                ? await LoadSheetPrint.SaveAndOpenInvoiceListAsync(
                    full, company, _settings.Get<string>("CurrentUserFullName"))
                : await LoadSheetPrint.SaveAndOpenAsync(full, company, hideAmounts: false);
            StatusMessage = "Print view saved to " + path;
        }
        catch (Exception ex) { ErrorMessage = "Not printed: " + ErpApi.Friendly(ex); }
    }

    /// <summary>Deletes a sheet - its lifted bills go free. Only a <b>draft</b> or
    /// <b>cancelled</b> sheet can be deleted; a saved (loaded) sheet must be cancelled first.
    /// The list is reloaded afterwards.</summary>
    [RelayCommand]
    public async Task DeleteSheetAsync(LoadSheetSummaryRow? row)
    {
        row ??= SelectedSheet;
        if (row is null) return;
        // The check uses the row's own CanDelete, which comes from the last fetch, so a sheet
        // whose status changed since then is still judged by its old status here.
        if (!row.CanDelete)
        {
            ErrorMessage = $"Load sheet {row.Number} is {row.Status.ToLowerInvariant()}. Only a draft or cancelled sheet can be deleted - cancel it first.";
            return;
        }
        // IsLoading is cleared before the reload, and LoadAsync sets it again for its own fetch.
        IsLoading = true; ErrorMessage = null;
        try
        {
            await ErpApi.DeleteAsync(_client.HttpClient, $"{Base}/{row.Id}");
            StatusMessage = "Load sheet " + row.Number + " deleted; its bills are free again.";
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
        // The reload runs even when the delete failed, so the list still shows the service's
        // current state; LoadAsync resets ErrorMessage, so a delete error is set again after it.
        var deleteError = ErrorMessage;
        await LoadAsync();
        if (deleteError is not null) ErrorMessage = deleteError;
    }

    /// <summary>Exports the listed sheets to CSV under Documents\ElraTro Exports.</summary>
    [RelayCommand]
    public async Task ExportCsvAsync()
    {
        if (Sheets.Count == 0) { ErrorMessage = "Nothing to export."; return; }
        try
        {
            var lines = new List<string> { "Number,Date,Status,Route,Vehicle,Driver,Parties,Bills,Quantity,Weight,Amount" };
            // Numbers go out in the invariant culture, so a decimal comma never splits a field.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            lines.AddRange(Sheets.Select(s => string.Join(",",
                Csv(s.Number), s.DateText, Csv(s.Status), Csv(s.RouteName), Csv(s.VehicleNumber), Csv(s.DriverName),
                s.TotalParties.ToString(inv),
                s.TotalBills.ToString(inv),
                s.TotalQuantity.ToString(inv),
                s.TotalWeight.ToString(inv),
                s.TotalAmount.ToString(inv))));
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElraTro Exports");
            Directory.CreateDirectory(dir);
            // The time-of-day suffix keeps repeated exports of the same range from overwriting
            // each other, unless two happen within the same second.
            var file = Path.Combine(dir, $"LoadSheets_{From:yyyyMMdd}-{To:yyyyMMdd}_{DateTime.Now:HHmmss}.csv");
            // Writing a byte order mark lets spreadsheet programs read the ₹ sign and other
            // non-ASCII names as UTF-8.
            await File.WriteAllLinesAsync(file, lines, new UTF8Encoding(true));
            StatusMessage = "Exported to " + file;
        }
        catch (Exception ex) { ErrorMessage = "Not exported: " + ex.Message; }
    }

    /// <summary>
    /// Quotes a field only when it holds a comma, a quote or a line feed, doubling inner quotes;
    /// for example a"b,c becomes "a""b,c". A carriage return alone is not quoted. Null becomes an
    /// empty field.
    /// </summary>
    internal static string Csv(string? v) => v is null ? string.Empty
        : v.IndexOfAny([',', '"', '\n']) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
}

/// <summary>One tickable row of the create-from-bills picker: a candidate bill with its party
/// spelled out and a tick.</summary>
public partial class LoadSheetCandidateItem : ObservableObject
{
    public LoadSheetCandidateRow Row { get; }

    [ObservableProperty] private bool _isPicked;

    public LoadSheetCandidateItem(LoadSheetCandidateRow row, bool picked)
    {
        Row = row;
        _isPicked = picked;
    }

    public string DateText => LoadSheetFormat.Date(Row.VoucherDate);
    public string AmountText => LoadSheetFormat.Amt(Row.Amount);
    public string QuantityText => LoadSheetFormat.Qty(Row.Quantity);
    /// <summary>The party then its address/branch (an empty address leaves just the name).</summary>
    public string PartyLine => string.IsNullOrWhiteSpace(Row.PartyAddress) ? Row.PartyName : $"{Row.PartyName} - {Row.PartyAddress}";
    /// <summary>The sheet number a bill is already on, or blank for a free bill.</summary>
    public string OnSheetText => Row.OnLoadSheetNumber ?? string.Empty;
}
