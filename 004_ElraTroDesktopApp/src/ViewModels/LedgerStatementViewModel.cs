/*
 * Loads one ledger's statement of account for the active company and shows it as rows with an
 * opening row, the vouchers and a closing row, then exports, prints or sends it and records the
 * party's confirmation of the closing balance. InitializeAsync fills the ledger list and picks a
 * ledger while the _initializing flag holds back the property-change handlers, then runs a single
 * LoadStatementAsync. That load keeps the server result in _lastStatement, and Render turns it
 * into Transactions and totals. Voucher-type and balance-column changes re-run Render from that
 * cache, while ledger, date and gross-profit changes fetch again. Confirmations are fetched after
 * each load, keyed to the ledger that was selected when the fetch began.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Reports;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Core.Sharing;
using BranoRel.Application.Features.BalanceConfirmations;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using Avalonia.Input;

namespace ElraTro.Desktop.App.ViewModels;

public partial class LedgerStatementViewModel : ViewModelBase, IKeyboardScreen
{
    /// <summary>
    /// Gives both ledger and report calls and the raw HttpClient used for the balance-confirmation
    /// endpoints.
    /// </summary>
    private readonly IElraTroClient _client;
    /// <summary>
    /// Supplies the active company id and name, and persists the running-balance choice between
    /// openings.
    /// </summary>
    private readonly ISettingsStore _settings;
    private readonly Core.Reports.IReportExportService _exportService;

    [ObservableProperty] private LedgerDto? _selectedLedger;
    /// <summary>
    /// Defaults to April 1 of the current financial year: in April or later it is this year's April
    /// 1, and a February day gives April 1 of the previous year.
    /// </summary>
    [ObservableProperty] private DateOnly _fromDate = new(DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1, 4, 1);
    [ObservableProperty] private DateOnly _toDate = DateOnly.FromDateTime(DateTime.Today);
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _statusMessage = string.Empty;

    [ObservableProperty] private decimal _openingBalance;
    [ObservableProperty] private string _openingSide = "Debit";
    /// <summary>
    /// ClosingText depends on both the amount and the side, so each of the two fields raises it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ClosingText))] private decimal _closingBalance;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ClosingText), nameof(ClosingIsDebit))] private string _closingSide = "Debit";
    /// <summary>
    /// Any side not starting with "C" counts as debit, so "Debit" and also an empty string give
    /// true.
    /// </summary>
    public bool ClosingIsDebit => !ClosingSide.StartsWith("C");
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalDebitText))] private decimal _totalDebit;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalCreditText))] private decimal _totalCredit;
    public string TotalDebitText => Fmt.AmtZero(TotalDebit);
    public string TotalCreditText => Fmt.AmtZero(TotalCredit);

    /// <summary>
    /// Filled once per InitializeAsync, deduplicated by Id and sorted by name.
    /// </summary>
    public ObservableCollection<LedgerDto> AvailableLedgers { get; } = new();
    /// <summary>
    /// Always starts with an opening-balance row and ends with a closing-balance row once Render
    /// has run.
    /// </summary>
    public ObservableCollection<LedgerStatementRowItem> Transactions { get; } = new();

    [ObservableProperty] private bool _showGrossProfit;
    [ObservableProperty] private string? _filterSummary;
    [ObservableProperty] private string? _grossProfitSummary;
    [ObservableProperty] private bool _grossProfitIsLoss;
    [ObservableProperty] private bool _hasGrossProfitLines;
    [ObservableProperty] private bool _hasStatement;
    /// <summary>
    /// The last server result, kept so voucher-type and balance-column changes can redraw without
    /// another request.
    /// </summary>
    private LedgerStatementDto? _lastStatement;

    /// <summary>Which columns the right side shows — plain opening/closing, or a running balance.</summary>
    [ObservableProperty] private bool _showRunningBalance = true;
    /// <summary>
    /// Raised by hand from OnShowRunningBalanceChanged, because it is a computed property with no
    /// field of its own.
    /// </summary>
    public string BalanceHeader => ShowRunningBalance ? "BALANCE" : "OPENING / CLOSING";
    public string GrossProfitChipText => ShowGrossProfit ? "Gross Profit: On" : "Gross Profit: Off";
    public string RunningBalanceChipText => ShowRunningBalance ? "Running Balance: On" : "Running Balance: Off";
    [RelayCommand]
    public void ToggleGrossProfit() => ShowGrossProfit = !ShowGrossProfit;

    [RelayCommand]
    public void ToggleRunningBalance() => ShowRunningBalance = !ShowRunningBalance;

    // ── filter changes reload the statement on their own ──
    private bool _initializing;
    /// <summary>
    /// Counts date edits for the debounce in ScheduleReload; only the newest edit goes on to load.
    /// </summary>
    private int _reloadTicket;
    /// <summary>
    /// Counts statement requests so that only the newest response is rendered and clears IsLoading.
    /// </summary>
    private int _loadTicket;

    /// <summary>
    /// A ledger pick loads at once with no debounce; during InitializeAsync it is held back,
    /// because that method runs the load itself.
    /// </summary>
    partial void OnSelectedLedgerChanged(LedgerDto? value)
    {
        if (!_initializing && value is not null)
            _ = LoadStatementAsync();
    }

    partial void OnFromDateChanged(DateOnly value) => ScheduleReload();

    partial void OnToDateChanged(DateOnly value) => ScheduleReload();

    /// <summary>
    /// Gross profit comes from the server, so turning it on or off fetches the statement again
    /// instead of redrawing the cache.
    /// </summary>
    partial void OnShowGrossProfitChanged(bool value)
    {
        OnPropertyChanged(nameof(GrossProfitChipText));
        if (!_initializing && SelectedLedger is not null)
            _ = LoadStatementAsync();
    }

    /// <summary>
    /// Voucher-type filtering happens in Render on the cached lines, so no request is made.
    /// </summary>
    partial void OnSelectedVoucherGroupChanged(VoucherFilterGroup value)
    {
        if (_lastStatement is not null) Render(_lastStatement);
    }

    /// <summary>
    /// The choice is saved before the redraw, and any failure to save is swallowed so the toggle
    /// still works on screen.
    /// </summary>
    partial void OnShowRunningBalanceChanged(bool value)
    {
        OnPropertyChanged(nameof(BalanceHeader));
        OnPropertyChanged(nameof(RunningBalanceChipText));
        try { _settings.Set("Reports.LedgerBook.RunningBalance", value); }
        catch { }
        if (_lastStatement is not null) Render(_lastStatement);
    }

    /// <summary>
    /// IsDisputed is computed from ConfirmStatus and has no field, so it must be raised here.
    /// </summary>
    partial void OnConfirmStatusChanged(string value) => OnPropertyChanged(nameof(IsDisputed));

    /// <summary>
    /// Example: three quick date edits move the ticket to 1, 2 and 3; after each 350 ms wait only
    /// the call holding 3 still matches and loads.
    /// </summary>
    private async void ScheduleReload()
    {
        if (_initializing || SelectedLedger is null) return;
        var ticket = ++_reloadTicket;
        await Task.Delay(350); // a ledger can hold thousands of vouchers; don't recompute on every keystroke
        if (ticket != _reloadTicket || _initializing) return; // a later change already re-ran
        await LoadStatementAsync();
    }

    public event Action<Guid>? RequestOpenVoucher;
    public event Action? RequestClose;

    /// <summary>
    /// Each group has an id, a label and the voucher category names it covers; Render treats a
    /// group with no category names as showing every line.
    /// </summary>
    public static IReadOnlyList<VoucherFilterGroup> VoucherGroups { get; } = new[]
    {
        new VoucherFilterGroup("All", "All Voucher Types"),
        new VoucherFilterGroup("Sales", "Sales (Sales / POS / Credit Note)", "Sales", "PosInvoice", "CreditNote"),
        new VoucherFilterGroup("Purchase", "Purchase (Purchase / Debit Note)", "Purchase", "DebitNote"),
        new VoucherFilterGroup("PaymentReceipt", "Payment / Receipt", "Payment", "Receipt")
    };
    /// <summary>
    /// Starts on the first group, which is also the fallback Render uses when the selection is
    /// null.
    /// </summary>
    [ObservableProperty] private VoucherFilterGroup _selectedVoucherGroup = VoucherGroups[0];

    public LedgerStatementViewModel(IElraTroClient client, ISettingsStore settings, Core.Reports.IReportExportService exportService)
    {
        _client = client;
        _settings = settings;
        _exportService = exportService;
    }

    /// <summary>
    /// All setters below run while _initializing is true, so none of them starts a load; the single
    /// load happens near the end, after the flag is cleared.
    /// </summary>
    public async Task InitializeAsync(Guid? initialLedgerId = null, string? initialLedgerName = null, bool showGrossProfit = false, DateOnly? fromDate = null, DateOnly? toDate = null)
    {
        _initializing = true;
        ShowGrossProfit = showGrossProfit;
        // Reopening the ledger book should show the columns it was last left in.
        ShowRunningBalance = _settings.Get<bool?>("Reports.LedgerBook.RunningBalance") ?? true;
        // Carry the caller's date range across when it is a valid one.
        if (fromDate.HasValue && toDate.HasValue && fromDate <= toDate)
        {
            FromDate = fromDate.Value;
            ToDate = toDate.Value;
        }
        // Without a company nothing is fetched, and the ledger list stays as it was.
        var companyId = _settings.Get<Guid?>("ActiveCompanyId");
        if (companyId is null || companyId == Guid.Empty)
        {
            StatusMessage = "No active company selected.";
            return;
        }

        try
        {
            IsLoading = true;
            AvailableLedgers.Clear();
            // A page size of 100000 on page 1 fetches the ledger list in one request.
            var result = await _client.Ledgers.GetAllAsync(companyId.Value, 1, 100000, null);

            // Duplicate ids keep their first occurrence, so the picker shows each ledger once, in
            // name order.
            foreach (var l in result.Items.ToList().GroupBy(x => x.Id).Select(g => g.First()).OrderBy(x => x.Name))
                AvailableLedgers.Add(l);

            // Pre-select in priority order: explicit Guid > case-insensitive name match >
            // first ledger. An unmatched deep-link name stops with a message instead of
            // loading the wrong ledger.
            if (initialLedgerId is not null)
                SelectedLedger = AvailableLedgers.FirstOrDefault(l => l.Id == initialLedgerId.Value);
            else if (!string.IsNullOrWhiteSpace(initialLedgerName))
            {
                // Both sides are trimmed before the case-insensitive compare, so " Cash " matches
                // "cash".
                var wanted = initialLedgerName.Trim();
                SelectedLedger = AvailableLedgers.FirstOrDefault(l =>
                    l.Name.Trim().Equals(wanted, StringComparison.OrdinalIgnoreCase));

                // A clear partial can still open the right ledger; anything broader stays
                // visible in the ledger picker instead of silently choosing one.
                if (SelectedLedger is null)
                {
                    // Two matches are enough to tell one from many: "Shar" matching only "Sharma
                    // Traders" selects it, while a second match leaves the pick empty.
                    var partialMatches = AvailableLedgers
                        .Where(l => l.Name.Contains(wanted, StringComparison.OrdinalIgnoreCase))
                        .Take(2)
                        .ToList();
                    if (partialMatches.Count == 1) SelectedLedger = partialMatches[0];
                }
            }

            // A deep link that matched nothing stops here without loading, and the user picks from
            // the list that is already filled.
            if ((initialLedgerId is not null || !string.IsNullOrWhiteSpace(initialLedgerName))
                && SelectedLedger is null)
            {
                StatusMessage = $"Ledger '{initialLedgerName?.Trim()}' was not found. Pick a ledger above.";
                _initializing = false;
                return;
            }

            // With no id or name given, the first ledger by name is chosen, or null when the
            // company has none.
            SelectedLedger ??= AvailableLedgers.FirstOrDefault();
            _initializing = false; // from here on, a filter change is a real edit → reload
            if (SelectedLedger is not null)
                await LoadStatementAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to load ledgers: {ex.Message}";
        }
        finally
        {
            // Clears the flag on every path, including the no-company return and exceptions, so
            // later edits reload again.
            _initializing = false; // a bail above must not leave every later edit silently inert
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task LoadStatementAsync()
    {
        // Both guards run before the ticket is taken, so an early return leaves an older load in
        // charge of IsLoading.
        if (SelectedLedger is null) { StatusMessage = "Please select a ledger."; return; }
        var companyId = _settings.Get<Guid?>("ActiveCompanyId");
        if (companyId is null || companyId == Guid.Empty) return;
        var ticket = ++_loadTicket;

        try
        {
            IsLoading = true;
            StatusMessage = $"Loading statement for {SelectedLedger.Name}...";
            // Rows are cleared before the request so a slow or failing load does not leave the
            // previous ledger's rows on screen.
            Transactions.Clear();

            var statement = await _client.Reports.GetLedgerStatementAsync(companyId.Value, SelectedLedger.Id, FromDate, ToDate, ShowGrossProfit);
            // A response that arrives after a newer request has started is dropped, so a quick
            // ledger switch never shows the older ledger.
            if (ticket != _loadTicket) return; // a newer load has started
            _lastStatement = statement;
            Render(statement);
            // The books closing balance and the party's own confirmation of it, side by side.
            _ = LoadConfirmationsAsync();
            StatusMessage = $"Loaded {statement.Lines.Count} transactions for {SelectedLedger.Name}.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load the statement: " + ErpApi.Friendly(ex);
        }
        finally
        {
            // Only the newest load clears the spinner; an older one finishing first would
            // otherwise hide it while the newer is still running.
            if (ticket == _loadTicket) IsLoading = false;
        }
    }
    /// <summary>
    /// Puts a space wherever a lowercase letter is followed by an uppercase one, so "DebitNote"
    /// becomes "Debit Note"; PosInvoice is mapped directly to "POS Invoice".
    /// </summary>
    private static string SpacedCategory(string c) => c switch
    {
        "PosInvoice" => "POS Invoice",
        _ => System.Text.RegularExpressions.Regex.Replace(c, "(?<=[a-z])(?=[A-Z])", " "),
    };

    /// <summary>
    /// Opening and closing balances always come from the whole statement, while the debit and
    /// credit totals cover only the lines that pass the voucher-type filter.
    /// </summary>
    private void Render(LedgerStatementDto statement)
    {
        Transactions.Clear();
        // Voucher lines are matched on the string form of their category enum, as listed in the
        // group.
        var group = SelectedVoucherGroup ?? VoucherGroups[0];
        var lines = group.Categories.Length == 0
            ? statement.Lines.ToList()
            : statement.Lines.Where(l => group.Categories.Contains(l.Category.ToString())).ToList();

        OpeningBalance = statement.OpeningBalance;
        OpeningSide = statement.OpeningBalanceType.ToString();
        ClosingBalance = statement.ClosingBalance;
        ClosingSide = statement.ClosingBalanceType.ToString();
        // Example: filtered Dr 1,000 and Cr 400 give TotalDebit 1,000, TotalCredit 400 and, in
        // FilterSummary, a Net of 600.
        TotalDebit = lines.Sum(x => x.Debit);
        TotalCredit = lines.Sum(x => x.Credit);

        static string Inr(decimal v) => v.ToString("N2", Fmt.India);

        // The summary rows carry Guid.Empty as the voucher id, which OpenVoucher uses to ignore
        // them.
        Transactions.Add(new LedgerStatementRowItem(FromDate, string.Empty, string.Empty, "Opening Balance", 0, 0,
            statement.OpeningBalance, statement.OpeningBalanceType.ToString(), Guid.Empty,
            true, string.Empty, null, null, null, null, true, true));
        foreach (var l in lines)
            Transactions.Add(new LedgerStatementRowItem(
                l.VoucherDate, l.VoucherNumber, l.VoucherTypeName,
                // The counter-account is the useful part of a debit-vs-credit ledger;
                // the narration is the fallback, then the voucher type.
                string.IsNullOrWhiteSpace(l.ContraLedgerName)
                    ? (l.Narration ?? l.VoucherTypeName)
                    : l.ContraLedgerName!,
                l.Debit, l.Credit, l.RunningBalance, l.RunningBalanceType.ToString(), l.VoucherId,
                Category: l.Category.ToString(),
                Cogs: l.Cogs, GrossProfit: l.GrossProfit, GrossProfitPercent: l.GrossProfitPercent,
                Narration: l.Narration,
                ShowBalance: ShowRunningBalance));
        // Dated at ToDate, with the statement's closing balance and side.
        Transactions.Add(new LedgerStatementRowItem(ToDate, string.Empty, string.Empty, "Closing Balance", 0, 0,
            statement.ClosingBalance, statement.ClosingBalanceType.ToString(), Guid.Empty,
            true, string.Empty, null, null, null, null, true, false));

        // Stays null for the unfiltered group, so the summary line only appears while a filter is
        // active.
        FilterSummary = group.Categories.Length == 0
            ? null
            : $"{group.Label} — Net: {Inr(TotalDebit - TotalCredit)} (Dr {Inr(TotalDebit)} / Cr {Inr(TotalCredit)})";

        // Drives the extra COGS and gross-profit columns in the CSV and print exports.
        HasGrossProfitLines = lines.Any(l => l.GrossProfit.HasValue);
        // Profitability of the sales shows as its own figure — summing a ratio column across
        // voucher rows would be meaningless.
        var allCogs = lines.Sum(l => l.Cogs ?? 0);
        var gpSum = lines.Sum(l => l.GrossProfit ?? 0);
        // Sales are rebuilt as COGS plus gross profit: COGS 800 and GP 200 give sales 1,000 and
        // 200 / 1,000 * 100 = 20.0%; zero sales give 0% instead of a division by zero.
        var totalSales = allCogs + gpSum;
        var pct = totalSales != 0 ? gpSum / totalSales * 100 : 0;
        // A negative gross-profit sum marks the figure as a loss.
        GrossProfitIsLoss = gpSum < 0;
        GrossProfitSummary = ShowGrossProfit && HasGrossProfitLines
            ? $"Gross Profit: {Inr(gpSum)} ({pct.ToString("0.0", Fmt.India)}%) on {Inr(totalSales)} sales"
            : null;

        HasStatement = true;
    }

    [RelayCommand]
    public void OpenVoucher(LedgerStatementRowItem? row)
    {
        // A null row or a summary row does nothing; other rows ask the host to open their voucher.
        if (row is not null && row.VoucherId != Guid.Empty)
            RequestOpenVoucher?.Invoke(row.VoucherId);
    }

    // ── export: the screen again — date range, the chosen voucher types,
    // the shown columns.

    private string ExportFolder()
    {
        // CreateDirectory does nothing if the folder already exists, so this is safe to call on
        // every export.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElraTro Exports");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Both this and ExportCells add the three gross-profit columns on the same HasGrossProfitLines
    /// test; they must stay in step or cells shift under the wrong headers.
    /// </summary>
    private string[] ExportHeaders() =>
        // The single "Balance" / "Opening / Closing" column follows the screen, in every export too.
        new[] { "Date", "Voucher", "Voucher Type", "Narration", "Debit", "Credit" }
            .Concat(HasGrossProfitLines ? new[] { "COGS", "Gross Profit", "GP %" } : Array.Empty<string>())
            .Append(ShowRunningBalance ? "Balance" : "Opening / Closing")
            .ToArray();

    /// <summary>
    /// Summary rows put their particulars ("Opening Balance", "Closing Balance") in the narration
    /// column; voucher rows use the narration or an empty cell.
    /// </summary>
    private object[] ExportCells(LedgerStatementRowItem r) =>
        new object[] { r.DateText, r.VoucherNumber, r.VoucherType, r.IsSummary ? r.Particulars : r.Narration ?? string.Empty,
                       r.DebitText, r.CreditText }
            .Concat(HasGrossProfitLines ? new object[] { r.CogsText, r.GrossProfitText, r.GrossProfitPercentText } : Array.Empty<object>())
            .Append(r.BalanceText)
            .ToArray();

    /// <summary>
    /// The dates use ISO format so exported files sort by period.
    /// </summary>
    private string FileStem =>
        $"ledger-statement_{Safe(SelectedLedger?.Name ?? "ledger")}_{FromDate:yyyy-MM-dd}_to_{ToDate:yyyy-MM-dd}";

    /// <summary>
    /// Every non-letter, non-digit becomes an underscore: "A &amp; B Ltd." gives "A___B_Ltd_".
    /// </summary>
    private static string Safe(string s) => new(s.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

    [RelayCommand]
    public async Task ExportCsvAsync()
    {
        // HasStatement is only set by Render, so there is nothing to export before a first
        // successful load.
        if (!HasStatement) { StatusMessage = "Pick a ledger first."; return; }
        try
        {
            // Exports the rows as currently rendered, so the voucher-type filter and balance
            // column on screen carry into the file.
            var csv = _exportService.GenerateCsv(ExportHeaders(), Transactions, ExportCells);
            var filename = Path.Combine(ExportFolder(),
                $"{FileStem}_{DateTime.Now:HHmmss}.csv");
            await _exportService.SaveToFileAsync(filename, csv);
            StatusMessage = $"Exported to {filename}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Not exported: {ex.Message}";
        }
    }

    // A saved statement is one a party can keep — it carries the confirmation slip when that is switched on.
    private string PartyStatementHtml()
    {
        // Uses fixed seven columns with no gross-profit figures, unlike ExportHeaders.
        var cols = new[] { "Date", "Voucher", "Voucher Type", "Narration", "Debit", "Credit",
            ShowRunningBalance ? "Balance" : "Opening / Closing" };
        var summary = new List<(string, string)>
        {
            ("Opening Balance", "₹" + Fmt.AmtZero(OpeningBalance) + " " + (OpeningSide.StartsWith("C") ? "Cr" : "Dr")),
            ("Total Debits", "₹" + Fmt.AmtZero(TotalDebit)),
            ("Total Credits", "₹" + Fmt.AmtZero(TotalCredit)),
            ("Closing Balance", "₹" + Fmt.AmtZero(ClosingBalance) + " " + (ClosingSide.StartsWith("C") ? "Cr" : "Dr"))
        };
        var html = _exportService.GenerateHtml(
            $"Statement of Account: {SelectedLedger?.Name}",
            _settings.Get<string?>("ActiveCompanyName") ?? string.Empty,
            $"{FromDate:dd-MMM-yyyy} to {ToDate:dd-MMM-yyyy}",
            cols,
            Transactions, r => new object[]
            {
                r.DateText, r.VoucherNumber, r.VoucherType, r.IsSummary ? r.Particulars : r.Narration ?? string.Empty,
                r.DebitText, r.CreditText, r.BalanceText
            }, summary);
        // The plain statement is returned when the confirmation-slip setting is off or no ledger
        // is selected; otherwise the slip, built with ClosingText as of ToDate, is added to it.
        if (!ElraTro.Desktop.Core.Printing.StatementSettings.ConfirmationSlip(_settings) || SelectedLedger is null) return html;
        return ElraTro.Desktop.Core.Printing.StatementSettings.WithConfirmationSlip(html, ElraTro.Desktop.Core.Printing.StatementSettings.ConfirmationSlipHtml(_settings.Get<string?>("ActiveCompanyName") ?? string.Empty, SelectedLedger.Name, ToDate, ClosingText));
    }

    /// <summary>
    /// Formats the amount with ShareText.Rupees and adds Cr when the side starts with "C", else Dr.
    /// </summary>
    public string ClosingText => ShareText.Rupees(ClosingBalance) + " " + (ClosingSide.StartsWith("C") ? "Cr" : "Dr");

    // ── the party's own confirmation of this balance ──────────────────────
    public static IReadOnlyList<string> ConfirmStatuses { get; } = new[] { "Confirmed - the balance agrees", "Disputed - their books differ" };
    /// <summary>
    /// The method choices are the validator's Methods list, and ConfirmMethod starts on its first
    /// entry.
    /// </summary>
    public static IReadOnlyList<string> ConfirmMethods { get; } = RecordBalanceConfirmationCommandValidator.Methods;
    public static IReadOnlyList<string> Sides { get; } = new[] { "Dr", "Cr" };

    public ObservableCollection<BalanceConfirmationRow> Confirmations { get; } = new();
    [ObservableProperty] private string? _lastConfirmationText;
    [ObservableProperty] private bool _isConfirmFormOpen;
    /// <summary>Reset to "Confirmed" when the form opens — disputing means the party's books differ.</summary>
    [ObservableProperty] private string _confirmStatus = ConfirmStatuses[0];
    /// <summary>
    /// True only when the second status string is picked.
    /// </summary>
    public bool IsDisputed => ConfirmStatus == ConfirmStatuses[1];
    [ObservableProperty] private decimal? _confirmPartyBalance;
    [ObservableProperty] private string _confirmPartySide = "Dr";
    [ObservableProperty] private string _confirmMethod = ConfirmMethods[0];
    [ObservableProperty] private string? _confirmBy;
    /// <summary>
    /// Date only, with the time part dropped.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? _confirmReceivedOn = DateTimeOffset.Now.Date;
    [ObservableProperty] private string? _confirmNote;
    [ObservableProperty] private string? _confirmError;

    /// <summary>
    /// A computed title, raised by hand in OpenConfirmForm before the form shows.
    /// </summary>
    public string ConfirmFormTitle =>
        $"Record the confirmation of {SelectedLedger?.Name}: balance ₹{ClosingText} as on {ToDate:dd-MMM-yyyy}";

    /// <summary>
    /// Without an active company the path carries Guid.Empty as the company id.
    /// </summary>
    private string ConfirmBase => $"api/v1/companies/{_settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty}/balance-confirmations";

    /// <summary>
    /// Each call resets the list, the last-confirmation line and the form, so a ledger switch never
    /// shows the previous party's confirmations.
    /// </summary>
    private async Task LoadConfirmationsAsync()
    {
        Confirmations.Clear();
        LastConfirmationText = null;
        IsConfirmFormOpen = false;
        var ledger = SelectedLedger;
        if (ledger is null) return;
        try
        {
            var rows = await ErpApi.GetAsync<List<BalanceConfirmationDto>>(_client.HttpClient, $"{ConfirmBase}?ledgerId={ledger.Id}");
            // The ledger captured before the await is compared with the current one, so a reply
            // for a ledger the user has left is dropped.
            if (SelectedLedger?.Id != ledger.Id) return; // superseded while awaiting
            foreach (var r in rows) Confirmations.Add(new BalanceConfirmationRow(r));
            // The first row returned is taken as the latest for the summary line.
            var latest = Confirmations.FirstOrDefault();
            LastConfirmationText = latest is null ? "No confirmation recorded yet." : "Last: " + latest.Summary;
        }
        catch { LastConfirmationText = null; }
    }

    [RelayCommand]
    public void OpenConfirmForm()
    {
        // The form needs a rendered statement, because the confirmation is recorded against its
        // closing balance and ToDate.
        if (!HasStatement || SelectedLedger is null) { StatusMessage = "Load a ledger's statement first."; return; }
        ConfirmStatus = ConfirmStatuses[0];
        ConfirmPartyBalance = null;
        // The party's side starts on the books' closing side, written as Dr or Cr.
        ConfirmPartySide = ClosingSide.StartsWith("C") ? "Cr" : "Dr";
        ConfirmMethod = ConfirmMethods[0];
        ConfirmBy = null;
        ConfirmReceivedOn = DateTimeOffset.Now.Date;
        ConfirmNote = null;
        ConfirmError = null;
        // A prefilled form carries the statement's own figure — not one the user typed.
        OnPropertyChanged(nameof(ConfirmFormTitle));
        IsConfirmFormOpen = true;
    }

    [RelayCommand]
    public void CancelConfirmForm() => IsConfirmFormOpen = false;

    [RelayCommand]
    public async Task SaveConfirmationAsync()
    {
        var ledger = SelectedLedger;
        if (ledger is null || !HasStatement) return;
        var companyId = _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;
        // A confirmed balance needs no party figure; a disputed one must say what the party's
        // books show.
        if (IsDisputed && ConfirmPartyBalance is null)
        { ConfirmError = "Enter the balance the party's books show."; return; }
        // Copies the date into received so the command below uses the date that was checked here.
        if (ConfirmReceivedOn is not { } received)
        { ConfirmError = "Enter the date it was received."; return; }

        try
        {
            // The books' closing balance, side and ToDate always go in; the party's balance and
            // side are sent only for a dispute, else null.
            var cmd = new RecordBalanceConfirmationCommand(
                companyId, ledger.Id, ToDate,
                ClosingBalance, ClosingSide.StartsWith("C") ? BranoRel.Domain.Enums.BalanceType.Credit : BranoRel.Domain.Enums.BalanceType.Debit,
                IsDisputed
                    ? BalanceConfirmationStatus.Disputed
                    : BalanceConfirmationStatus.Confirmed,
                ConfirmMethod, DateOnly.FromDateTime(received.Date),
                string.IsNullOrWhiteSpace(ConfirmBy) ? null : ConfirmBy.Trim(),
                string.IsNullOrWhiteSpace(ConfirmNote) ? null : ConfirmNote.Trim(),
                IsDisputed ? ConfirmPartyBalance : null,
                IsDisputed ? (ConfirmPartySide == "Cr" ? BranoRel.Domain.Enums.BalanceType.Credit : BranoRel.Domain.Enums.BalanceType.Debit) : null,
                null);
            await ErpApi.PostAsync<BalanceConfirmationDto>(_client.HttpClient, ConfirmBase, cmd);
            // Closes the form only after the post succeeds; a failure keeps it open with
            // ConfirmError set.
            IsConfirmFormOpen = false;
            StatusMessage = IsDisputed
                ? $"{ledger.Name}'s balance is recorded as disputed - check the difference."
                : $"{ledger.Name} confirmed the balance of ₹{ClosingText}.";
            // Reloading also resets the summary line to the new latest confirmation.
            await LoadConfirmationsAsync();
        }
        catch (Exception ex) { ConfirmError = ErpApi.Friendly(ex); }
    }

    [RelayCommand]
    public async Task DeleteConfirmationAsync(BalanceConfirmationRow? row)
    {
        if (row is null) return;
        try
        {
            // The list is reloaded after the request returns so the row disappears from the
            // screen.
            await _client.HttpClient.DeleteAsync($"{ConfirmBase}/{row.Dto.Id}");
            await LoadConfirmationsAsync();
            StatusMessage = "The confirmation was removed.";
        }
        catch (Exception ex) { StatusMessage = "Not removed: " + ErpApi.Friendly(ex); }
    }

    /// <summary>The statement as the send window's payload — the HTML file is written only when asked for.</summary>
    private ElraTro.Desktop.App.Infrastructure.ShareRequest StatementShare()
    {
        // Both callers check SelectedLedger before calling, which the null-forgiving operator
        // depends on.
        var ledger = SelectedLedger!;
        var company = _settings.Get<string?>("ActiveCompanyName") ?? string.Empty;
        var period = $"{FromDate:dd-MMM-yyyy} to {ToDate:dd-MMM-yyyy}";
        // When the closing side starts with "C" the amount is marked Cr and the note says it is in
        // the party's favour; otherwise it is Dr with a payment request, and a zero balance always
        // reads as settled.
        var dr = ClosingSide.StartsWith("C");
        var closing = $"Rs. {ShareText.Rupees(ClosingBalance)} {(dr ? "Cr" : "Dr")}";
        var note = ClosingBalance == 0 ? "Your account is settled."
            : dr ? "This amount is in your favour." : "Kindly arrange the payment.";
        // Case-insensitive keys let message templates use any casing for the field names.
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["PartyName"] = ledger.Name,
            ["CompanyName"] = company,
            ["Period"] = period,
            ["FromDate"] = $"{FromDate:dd-MMM-yyyy}", ["ToDate"] = $"{ToDate:dd-MMM-yyyy}",
            ["ClosingBalance"] = closing,
            ["Amount"] = ShareText.Rupees(ClosingBalance),
            ["OpeningBalance"] = $"Rs. {ShareText.Rupees(OpeningBalance)} {(OpeningSide.StartsWith("C") ? "Cr" : "Dr")}",
        };
        var wantConfirmation = ElraTro.Desktop.Core.Printing.StatementSettings.ConfirmationSlip(_settings);
        // The confirmation request is added only when the confirmation-slip setting is on,
        // matching the slip in the HTML.
        var request = string.Concat($"Dear {ledger.Name}, please find your account statement with {company} for {period}. Closing balance: {closing}. {note}",
            wantConfirmation ? " Kindly confirm the balance by replying OK, or send us your balance if it differs." : string.Empty,
            " Thank you.");
        var fileName = $"Statement {ledger.Name} {FromDate:dd-MM-yyyy} to {ToDate:dd-MM-yyyy}";
        // The HTML is built now, but the file is written to the temp folder only when the send
        // window calls MakeHtml.
        var html = PartyStatementHtml();
        return new ElraTro.Desktop.App.Infrastructure.ShareRequest(
            "statement of " + ledger.Name, "statement", ledger.Name, ledger.PhoneNumber, fields, request)
        {
            PartyLedgerId = ledger.Id, FileName = fileName,
            MakeHtml = async () =>
            {
                // The file name passes through ShareText.SafeFileName before the .html extension
                // is added.
                var doc = Path.Combine(Path.GetTempPath(), "ElraTro Print", ShareText.SafeFileName(fileName) + ".html");
                Directory.CreateDirectory(Path.GetDirectoryName(doc)!);
                await File.WriteAllTextAsync(doc, html);
                return doc;
            },
        };
    }

    /// <summary>Opens the send window with this statement.</summary>
    [RelayCommand]
    public void ShareStatement()
    {
        if (!HasStatement || SelectedLedger is null) { StatusMessage = "Load a ledger's statement first."; return; }
        // When no share service is registered, only a status message is shown.
        var share = ElraTro.Desktop.App.Infrastructure.ShareService.Current;
        if (share is null) { StatusMessage = "Sending is not available."; return; }
        share.Open(StatementShare(), null);
    }

    // A proper column-aligned HTML report, saved then shown in the print preview
    // or the default browser — File ▸ Print gives a paper document without
    // shipping a PDF engine.
    [RelayCommand]
    public async Task ExportHtmlAsync()
    {
        if (!HasStatement) { StatusMessage = "Pick a ledger first."; return; }
        try
        {
            // Unlike PartyStatementHtml, this print view uses the export headers and cells, so
            // gross-profit columns appear when the lines carry them.
            var summary = new List<(string Label, string Value)>
            {
                ("Ledger", SelectedLedger?.Name ?? "Ledger"),
                ("Opening Balance", "₹" + Fmt.AmtZero(OpeningBalance) + " " + (OpeningSide.StartsWith("C") ? "Cr" : "Dr")),
                ("Total Debits", "₹" + Fmt.AmtZero(TotalDebit)),
                ("Total Credits", "₹" + Fmt.AmtZero(TotalCredit)),
                ("Closing Balance", "₹" + Fmt.AmtZero(ClosingBalance) + " " + (ClosingSide.StartsWith("C") ? "Cr" : "Dr"))
            };
            var html = _exportService.GenerateHtml(
                $"Ledger: {SelectedLedger?.Name}",
                _settings.Get<string?>("ActiveCompanyName") ?? string.Empty,
                $"{FromDate:dd-MMM-yyyy} to {ToDate:dd-MMM-yyyy}",
                ExportHeaders(),
                Transactions, ExportCells,
                summary);
            var filename = Path.Combine(ExportFolder(),
                $"{FileStem}_{DateTime.Now:HHmmss}.html");
            await _exportService.SaveToFileAsync(filename, html);
            StatusMessage = $"Print view saved to {filename}";
            // And show it — in the print preview when there is one, else the default browser.
            var request = SelectedLedger is not null ? StatementShare() : null;
            if (Infrastructure.PrintPreviewService.Current is { } preview)
                preview.Show(new ElraTro.Desktop.App.Views.PrintJob(
                    $"Ledger: {SelectedLedger?.Name}", filename, new Core.Printing.PrintProfile(),
                    Share: request), false);
            else
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filename) { UseShellExecute = true }); }
                catch { /* no handler registered */ }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Not printed: {ex.Message}";
        }
    }

    [RelayCommand]
    public void Close() => RequestClose?.Invoke();

    /// <summary>
    /// F5 reloads and Alt+W opens the send window; Escape closes whatever the modifiers or text
    /// focus, and true tells the caller the key was used.
    /// </summary>
    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        if (key == Key.F5 && modifiers == KeyModifiers.None) { _ = LoadStatementAsync(); return true; }
        if (key == Key.W && modifiers == KeyModifiers.Alt) { ShareStatement(); return true; }
        if (key == Key.Escape) { Close(); return true; }
        return false;
    }
}
