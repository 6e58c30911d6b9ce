/*
 * Shows one of three financial reports (a trial balance, a profit and loss statement or a balance
 * sheet) for the active company over a chosen period. InitializeAsync sets the mode and restores
 * the saved detailed/condensed choice and trial-balance columns. It then selects the current
 * April-to-March year, builds the month and quarter chips and loads the report. Date edits go
 * through a debounced reload, and every load takes a ticket so that only the newest response
 * writes figures. Each fetched report is cached, so folding a group or switching the view rebuilds
 * rows without calling the server again. Rows nest ledgers under the company's group tree, drill
 * clicks raise events for the host to act on, and the same cached data feeds the CSV and HTML
 * exports.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Core.Reports;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Application.Features.Reports.Dtos;
using Fin = ElraTro.Desktop.Core.Reports.FinancialFigures;

namespace ElraTro.Desktop.App.ViewModels;

public partial class FinancialStatementViewModel : ViewModelBase, IKeyboardScreen
{
    /// <summary>
    /// Used both for the typed report and group calls and, through its HttpClient, for the raw
    /// stock-setting endpoints.
    /// </summary>
    private readonly ElraTro.Desktop.Client.Apis.IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly IReportExportService _exportService;
    /// <summary>
    /// Setting the mode raises the three Is* flags, and OnModeChanged then refreshes the date
    /// labels and the notes that depend on the mode.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTrialBalance))]
    [NotifyPropertyChangedFor(nameof(IsProfitAndLoss))]
    [NotifyPropertyChangedFor(nameof(IsBalanceSheet))]
    private FinancialReportMode _mode;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    /// <summary>
    /// Remembered per report under DetailedKey. It decides which groups open by default and whether
    /// the stock and Profit &amp; Loss A/c breakdown rows are added.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DetailedButtonText))]
    [NotifyPropertyChangedFor(nameof(IsCondensedView))]
    private bool _isDetailedView;

    public bool IsTrialBalance => Mode == FinancialReportMode.TrialBalance;
    public bool IsProfitAndLoss => Mode == FinancialReportMode.ProfitAndLoss;
    public bool IsBalanceSheet => Mode == FinancialReportMode.BalanceSheet;
    /// <summary>
    /// This start-of-month default is replaced during InitializeAsync, which applies the ThisFY
    /// preset before the first load.
    /// </summary>
    [ObservableProperty] private DateOnly _fromDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateOnly _toDate = DateOnly.FromDateTime(DateTime.Today);

    public string DetailedButtonText => IsDetailedView ? "Condensed (Alt+F1)" : "Detailed (Alt+F1)";
    /// <summary>Bound both-ways to the Condensed radio: choosing Condensed collapses every group.</summary>
    public bool IsCondensedView
    {
        get => !IsDetailedView;
        // Only a true that actually changes the view goes through SetDetailed. Any other set just
        // re-raises the property so the radio redraws from the real state instead of keeping the
        // click.
        set
        {
            if (value && IsDetailedView) SetDetailed(false);
            else OnPropertyChanged();
        }
    }
    /// <summary>The Detailed radio of the same pair.</summary>
    public bool IsDetailedChoice
    {
        get => IsDetailedView;
        set
        {
            // Mirror of IsCondensedView: a redundant or false set only re-announces the current
            // value.
            if (value && !IsDetailedView) SetDetailed(true);
            else OnPropertyChanged();
        }
    }
    /// <summary>
    /// The balance sheet uses only ToDate, so its To field reads As of Date, while the Profit &amp;
    /// Loss statement keeps the plain From/To pair.
    /// </summary>
    public string FromLabel => IsTrialBalance ? "From Date" : "From";
    public string ToLabel => IsProfitAndLoss ? "To" : "As of Date";

    // ---------------------------------------------------------------------
    // Trial Balance
    // ---------------------------------------------------------------------
    [ObservableProperty] private decimal _totalDebit;
    [ObservableProperty] private decimal _totalCredit;
    /// <summary>
    /// Stored as an absolute value, so the note cannot tell which side is larger; HasDifference
    /// depends on it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasDifference))]
    private decimal _difference;

    // ---------------------------------------------------------------------
    // Profit & Loss
    // ---------------------------------------------------------------------
    [ObservableProperty] private decimal _grossProfit;
    [ObservableProperty] private decimal _netProfit;
    [ObservableProperty] private decimal _totalRevenue;
    [ObservableProperty] private decimal _totalExpenses;
    [ObservableProperty] private decimal _grossProfitMargin;
    [ObservableProperty] private decimal _netProfitMargin;
    [ObservableProperty] private decimal _tradingTotal;
    [ObservableProperty] private decimal _plTotal;

    // ---------------------------------------------------------------------
    // Balance Sheet
    // ---------------------------------------------------------------------
    [ObservableProperty] private decimal _totalLiabilities;
    [ObservableProperty] private decimal _totalAssets;
    [ObservableProperty] private decimal _workingCapital;
    [ObservableProperty] private decimal _balanceSheetDifference;
    /// <summary>
    /// Starts true so the mismatch note stays hidden until a balance sheet has actually been loaded
    /// and compared.
    /// </summary>
    [ObservableProperty] private bool _isBalanceSheetBalanced = true;

    /// <summary>
    /// True when the closing-stock figure came from the Stock-in-Hand LEDGER (a non-integrated
    /// company with no inventory) rather than from stock items. An auditor reading the report must
    /// be told which it was — otherwise a stock figure looks like it came from inventory.
    /// </summary>
    [ObservableProperty] private bool _stockFromLedger;

    /// <summary>
    /// Accent colours for result rows: profit figures in green, loss figures in red.
    /// </summary>
    private const string ProfitGreen = "#2E7D32";
    private const string LossRed = "#D32F2F";

    // ----- notes shown above the report, where the eye goes --------------------------------
    public bool ShowTbDifference => IsTrialBalance && HasDifference && HasData;
    public string DifferenceText =>
        $"The Trial Balance does not tally: debit and credit differ by ₹{ElraTro.Desktop.Core.Reports.Fmt.AmtZero(Difference)}. Check the opening balances of the ledgers.";
    public bool ShowStockNote => !IsTrialBalance && StockFromLedger && HasData;
    public bool ShowBsMismatch => IsBalanceSheet && !IsBalanceSheetBalanced && HasData;

    /// <summary>Whether to offer the company stock-valuation choice.</summary>
    public bool HasStockValuationOptions => StockValuationOptions.Count > 0;

    public string TradingTotalText => Fmt.AmtZero(TradingTotal);
    public string PlTotalText => Fmt.AmtZero(PlTotal);
    public string TotalLiabilitiesText => Fmt.AmtZero(TotalLiabilities);
    public string TotalAssetsText => Fmt.AmtZero(TotalAssets);

    /// <summary>
    /// These computed properties read several stored values, so each change hook that touches Mode,
    /// Difference, StockFromLedger, IsBalanceSheetBalanced or HasData calls this to refresh them
    /// together.
    /// </summary>
    private void RaiseNotes()
    {
        OnPropertyChanged(nameof(ShowTbDifference));
        OnPropertyChanged(nameof(DifferenceText));
        OnPropertyChanged(nameof(ShowStockNote));
        OnPropertyChanged(nameof(ShowBsMismatch));
    }

    /// <summary>
    /// Differences under one paisa count as tallied: a Difference of 0.004 hides the note, while
    /// 0.01 shows it.
    /// </summary>
    public bool HasDifference => Difference >= 0.01m;

    /// <summary>The company the user opened this work in — shown so figures are never mistaken for another company's.</summary>
    public string CompanyName => _settings.Get<string>("ActiveCompanyName") ?? string.Empty;

    /// <summary>The period the figures cover, with the company, as a banner over the report.</summary>
    public string PeriodText
    {
        get
        {
            // With no company name stored, the banner shows only the period, with no leading
            // separator.
            var prefix = CompanyName is { Length: > 0 } c ? c + "  ·  " : "";
            return prefix + (IsBalanceSheet ? $"As on {ToDate:dd-MMM-yyyy}" : $"{FromDate:dd-MMM-yyyy} to {ToDate:dd-MMM-yyyy}");
        }
    }

    /// <summary>Open the Ledgers Report for a ledger over the given period.</summary>
    public event Action<Guid, string, DateOnly, DateOnly>? RequestDrillDown;

    /// <summary>Jump to the P&amp;L an opening Profit &amp; Loss A/c row stands for.</summary>
    public event Action<DateOnly, DateOnly>? RequestOpenProfitAndLoss;
    /// <summary>Jump to the Stock Summary for a stock-in-hand group's period.</summary>
    public event Action<DateOnly, DateOnly>? RequestOpenStockSummary;

    /// <summary>Open the company stock-valuation history.</summary>
    public event Action? RequestOpenStockValuationHistory;
    public event Action? RequestClose;
    [ObservableProperty] private string _reportTitle = "Trial Balance";
    [ObservableProperty] private string _statusMessage = string.Empty;

    /// <summary>
    /// Flat rows of the trial balance, with the nesting carried in each row's level rather than in
    /// a tree collection.
    /// </summary>
    public ObservableCollection<FinancialLineDisplayItem> Lines { get; } = new();

    // T-shaped P&L (trading account + profit & loss account), as in the desktop application.
    public ObservableCollection<TAccountLineItem> TradingLeftLines { get; } = new();
    public ObservableCollection<TAccountLineItem> TradingRightLines { get; } = new();
    public ObservableCollection<TAccountLineItem> PlLeftLines { get; } = new();

    public ObservableCollection<TAccountLineItem> PlRightLines { get; } = new();

    // Balance Sheet, T-style like Tally.
    public ObservableCollection<TAccountLineItem> LiabilitiesLines { get; } = new();
    public ObservableCollection<TAccountLineItem> AssetsLines { get; } = new();

    // The current-year profit, as in Tally — it lives on the side the balancing sits on.
    public ObservableCollection<TAccountLineItem> LiabilitiesPnlLines { get; } = new();
    public ObservableCollection<TAccountLineItem> AssetsPnlLines { get; } = new();

    [ObservableProperty] private FinancialLineDisplayItem? _totalLine;
    [ObservableProperty] private bool _hasLines;
    [ObservableProperty] private bool _hasLiabilitiesPnl;
    [ObservableProperty] private bool _hasAssetsPnl;
    [ObservableProperty] private bool _hasData;

    // Trial Balance: which amount columns to show (persisted). At least one must stay on.
    private const string TbColumnsKey = "FinancialStatement.TrialBalance.Columns";
    private bool _showTbOpening = true;
    private bool _showTbDebit = true;
    private bool _showTbCredit = true;
    private bool _showTbClosing = true;

    public ObservableCollection<PeriodChip> MonthChips { get; } = new();
    public ObservableCollection<PeriodChip> QuarterChips { get; } = new();
    /// <summary>
    /// The financial year starts in April: in March the chips show the year that began the previous
    /// April, and from April on they show the year that starts now.
    /// </summary>
    [ObservableProperty] private int _chipYear =
        DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1;

    /// <summary>Which groups the user has opened or closed by hand, over the view's default.</summary>
    private readonly Dictionary<Guid, bool> _groupState = new();

    /// <summary>
    /// Stops a recalculation the user has moved on from. Every load gets a number; only the
    /// newest one is allowed to put figures on the screen. Without this the report could show
    /// the period the user had just left, because the responses return in their own order.
    /// </summary>
    private int _loadTicket;

    public FinancialStatementViewModel(ElraTro.Desktop.Client.Apis.IElraTroClient client, ISettingsStore settings, IReportExportService exportService)
    {
        _client = client;
        _settings = settings;
        _exportService = exportService;
    }

    /// <summary>
    /// One key per report mode, for example Reports.BalanceSheet.Detailed, so each report keeps its
    /// own choice.
    /// </summary>
    private string DetailedKey => $"Reports.{Mode}.Detailed";

    public async Task InitializeAsync(FinancialReportMode mode, DateOnly? from = null, DateOnly? to = null)
    {
        // Mode and dates are set below without letting each setter queue a debounced reload; the
        // single load at the end is awaited instead.
        _suspendReload = true;
        Mode = mode;
        ReportTitle = mode switch
        {
            FinancialReportMode.TrialBalance => "Trial Balance",
            FinancialReportMode.ProfitAndLoss => "Profit & Loss",
            FinancialReportMode.BalanceSheet => "Balance Sheet",
            _ => "Financial Statement"
        };
        // A missing setting reads as null and so opens the report condensed.
        IsDetailedView = _settings.Get<bool?>(DetailedKey) == true;
        // IsDetailedChoice is a hand-written property, so nothing raises it automatically when
        // IsDetailedView changes.
        OnPropertyChanged(nameof(IsDetailedChoice));
        LoadTbColumns();
        // The preset gives the default period; the arguments below override it only when they form
        // a usable range.
        SetPreset("ThisFY");
        // When both dates are given but From is after To, the next branch still applies To alone
        // and the From date stays at the start of the financial year.
        if (from is { } f && to is { } t && f <= t)
        {
            FromDate = f;
            ToDate = t;
        }
        else if (to is { } onlyTo)
        {
            ToDate = onlyTo;
        }
        _suspendReload = false;
        // Chips are built after the final dates are known, so the one matching the opening period
        // shows as selected.
        BuildPeriodChips();
        // Not awaited, so the stock options load alongside the report; failures are caught inside
        // and only hide the options.
        _ = LoadStockOptionsAsync();
        await LoadReportAsync();
    }

    /// <summary>
    /// The suffix is the next year modulo 100 padded to two digits, so a ChipYear ending in 99
    /// shows a suffix of 00.
    /// </summary>
    public string ChipYearText => $"FY {ChipYear}-{(ChipYear + 1) % 100:00}";
    /// <summary>
    /// The chips never step past the financial year that contains today.
    /// </summary>
    public bool CanStepYearForward => ChipYear < CurrentFyStart;
    private static int CurrentFyStart => DateTime.Today.Month < 4 ? DateTime.Today.Year - 1 : DateTime.Today.Year;
    private static readonly string[] MonthLabels =
        ["Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec", "Jan", "Feb", "Mar"];

    /// <summary>
    /// There is no lower limit when stepping back.
    /// </summary>
    [RelayCommand]
    public void PreviousChipYear() => ChipYear--;

    [RelayCommand]
    public void NextChipYear()
    {
        if (CanStepYearForward) ChipYear++;
    }

    /// <summary>
    /// Rebuilds all twelve month chips, April to March of ChipYear, and the four quarter chips from
    /// them. A chip is enabled only once its first day is not after today.
    /// </summary>
    private void BuildPeriodChips()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        MonthChips.Clear(); QuarterChips.Clear();
        var monthRanges = new List<(DateOnly From, DateOnly To, string Name)>();
        for (var k = 0; k < 12; k++)
        {
            // Maps k to months April first: k = 0 gives (3 % 12) + 1 = 4, k = 8 gives 12
            // (December), and k = 9 wraps to 1 (January). Since k is then 9 or more, the year
            // moves to ChipYear + 1.
            var mo = (k + 3) % 12 + 1;
            var yr = k < 9 ? ChipYear : ChipYear + 1;
            var from = new DateOnly(yr, mo, 1);
            var to = from.AddMonths(1).AddDays(-1);
            monthRanges.Add((from, to, MonthLabels[k]));
            MonthChips.Add(new(MonthLabels[k], $"{MonthLabels[k]} {yr}", from, to, false, from <= today));
        }
        for (var k = 0; k < 4; k++)
        {
            var a = monthRanges[k * 3]; var b = monthRanges[k * 3 + 2];
            // Each quarter spans the first day of its first month to the last day of its third;
            // the [3..] slice drops the leading "FY " from the year text.
            QuarterChips.Add(new($"Q{k + 1}", $"{a.Name}-{b.Name} {ChipYearText[3..]}", a.From, b.To, true, a.From <= today));
        }
        UpdateChipSelection();
    }

    /// <summary>
    /// A chip is selected only when both its dates match exactly, so a hand-typed or preset range
    /// that is not a whole month or quarter selects none.
    /// </summary>
    private void UpdateChipSelection()
    {
        foreach (var c in MonthChips.Concat(QuarterChips))
            c.IsSelected = c.From == FromDate && c.To == ToDate;
    }

    [RelayCommand]
    public void PickPeriod(PeriodChip? chip)
    {
        // A null or disabled chip changes nothing; selection is re-applied so a toggled chip
        // redraws as unselected.
        if (chip is null || !chip.IsEnabled) { UpdateChipSelection(); return; }
        // Bumping the reload ticket cancels a debounced reload already waiting. The suspend flag
        // then stops the two date setters from queuing new ones, because the load is started
        // directly below.
        _reloadTicket++;
        _suspendReload = true;
        FromDate = chip.From;
        ToDate = chip.To;
        _suspendReload = false;
        UpdateChipSelection();
        _ = LoadReportAsync();
    }

    [RelayCommand]
    public void SetPreset(string preset)
    {
        var today = DateTime.Today;
        switch (preset)
        {
            case "Today":
                FromDate = DateOnly.FromDateTime(today);
                ToDate = DateOnly.FromDateTime(today);
                break;
            case "ThisMonth":
                FromDate = new DateOnly(today.Year, today.Month, 1);
                ToDate = DateOnly.FromDateTime(today);
                break;
            case "ThisQuarter":
                // Calendar quarters: in May, (5 - 1) / 3 * 3 + 1 = 4, so the range starts on the
                // first of April.
                var qStartMonth = ((today.Month - 1) / 3) * 3 + 1;
                FromDate = new DateOnly(today.Year, qStartMonth, 1);
                ToDate = DateOnly.FromDateTime(today);
                break;
            case "ThisFY":
                var start = today.Month >= 4 ? today.Year : today.Year - 1;
                FromDate = new DateOnly(start, 4, 1);
                ToDate = DateOnly.FromDateTime(today);
                break;
            case "LastFY":
                // In February the current financial year began the previous April, so lastStart is
                // two years back and the range ends on 31 March of last year.
                var lastStart = (today.Month >= 4 ? today.Year : today.Year - 1) - 1;
                FromDate = new DateOnly(lastStart, 4, 1);
                ToDate = new DateOnly(lastStart + 1, 3, 31);
                break;
        }
    }

    // ----- Stock options on the financial statements (like Tally) -------------------------
    public bool CanChangeStockSettings =>
        _settings.Get<bool?>("CurrentUserCanManageCompanies") == true
        || _settings.Get<bool?>("CurrentUserIsOwner") == true;

    [ObservableProperty] private ReportOption? _selectedStockBasis;
    [ObservableProperty] private ReportOption? _selectedStockValuation;
    [ObservableProperty] private bool _hasStockOptions;
    /// <summary>
    /// Set while the option lists are being refilled, so that the selection changes made by this
    /// code are not sent back to the server as user choices.
    /// </summary>
    private bool _loadingStockOptions;

    public ObservableCollection<ReportOption> StockBasisOptions { get; } = new();
    public ObservableCollection<ReportOption> StockValuationOptions { get; } = new();

    [ObservableProperty] private string _stockBasisTip =
        "Where Opening / Closing Stock come from. Ledger = a Tally company whose accounts are not integrated with inventory.";

    /// <summary>
    /// With no company id stored, the path carries an empty Guid.
    /// </summary>
    private string CompanyBase
        => $"api/v1/companies/{_settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty}";

    /// <summary>
    /// Loads the stock-basis choice and then the valuation methods. A failure of the costing call
    /// only empties the valuation list, while a failure of the basis call hides all stock options.
    /// </summary>
    private async Task LoadStockOptionsAsync()
    {
        _loadingStockOptions = true;
        try
        {
            var basis = await ErpApi.GetAsync<StockBasisDto>(_client.HttpClient, $"{CompanyBase}/reports/stock-basis");
            StockBasisOptions.Clear();
            // The Auto label names the basis the server is actually using, so users can see what
            // Auto currently means.
            StockBasisOptions.Add(new("auto", "Auto (" + (basis.EffectiveUseLedger ? "Stock-in-Hand ledger" : "Inventory") + ")"));
            StockBasisOptions.Add(new("ledger", "Stock-in-Hand ledger (like Tally BS)"));
            StockBasisOptions.Add(new("inventory", "Inventory valuation (integrated)"));
            // The three options always cover the three possible settings: true maps to ledger,
            // false to inventory and null to auto, so First always finds a match.
            SelectedStockBasis = StockBasisOptions.First(o =>
                o.Value == (basis.Setting == true ? "ledger" : basis.Setting == false ? "inventory" : "auto"));

            try
            {
                var c = await ErpApi.GetAsync<StockCostingDto>(_client.HttpClient, $"{CompanyBase}/reports/stock-costing");
                StockValuationOptions.Clear();
                // The moving-average method is offered as the default entry and is not listed a
                // second time; if the server sends no such option, the label falls back to "Moving
                // Average".
                var mariName = c.Options.FirstOrDefault(o => o.Method.ToString() == "MovingAverage")?.Name ?? "Moving Average";
                StockValuationOptions.Add(new("Default", mariName + " - default"));
                foreach (var m in c.Options.Where(o => o.Method.ToString() != "MovingAverage"))
                    StockValuationOptions.Add(new(m.Method.ToString(), m.Name));
                var current = c.Setting?.ToString() ?? "Default";
                // A null setting is shown as Default, and a setting that matches no option also
                // falls back to the first entry, which is Default.
                SelectedStockValuation = StockValuationOptions.FirstOrDefault(o => o.Value == current) ?? StockValuationOptions[0];
            }
            catch
            {
                StockValuationOptions.Clear();
            }
            // HasStockValuationOptions reads the collection count, and nothing raises it
            // automatically when the collection changes.
            OnPropertyChanged(nameof(HasStockValuationOptions));

            HasStockOptions = true;
        }
        catch
        {
            HasStockOptions = false;
        }
        finally
        {
            _loadingStockOptions = false;
        }
    }

    partial void OnSelectedStockBasisChanged(ReportOption? value)
    {
        // Ignored while the lists are being refilled or cleared, so only a user's pick is saved.
        if (_loadingStockOptions || value is null) return;
        _ = SaveStockBasisAsync(value);
    }

    private async Task SaveStockBasisAsync(ReportOption value)
    {
        // Without permission the options are reloaded, which puts the selection back to the
        // server's value without triggering another save.
        if (!CanChangeStockSettings)
        {
            ErrorMessage = "Only a user who may manage companies can change the stock basis.";
            await LoadStockOptionsAsync();
            return;
        }
        try
        {
            // Maps the selection back to the server's tri-state setting: ledger becomes true,
            // inventory false and auto null.
            bool? setting = value.Value == "ledger" ? true : value.Value == "inventory" ? false : null;
            await ErpApi.PutAsync<StockBasisDto>(_client.HttpClient, $"{CompanyBase}/reports/stock-basis", new { useLedger = setting });
            // The options are reloaded first so the Auto label shows the new effective basis, and
            // then the report is rebuilt on it.
            await LoadStockOptionsAsync();
            await LoadReportAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = "The stock basis was not changed: " + ErpApi.Friendly(ex);
            await LoadStockOptionsAsync();
        }
    }

    partial void OnSelectedStockValuationChanged(ReportOption? value)
    {
        if (_loadingStockOptions || value is null) return;
        _ = SaveStockValuationAsync(value);
    }

    private async Task SaveStockValuationAsync(ReportOption value)
    {
        // Same permission rule and rollback as the stock basis.
        if (!CanChangeStockSettings)
        {
            ErrorMessage = "Only a user who may manage companies can change the stock valuation method.";
            await LoadStockOptionsAsync();
            return;
        }
        try
        {
            // Default is sent as a null method; any other value is the method name taken from the
            // option list.
            await ErpApi.PutAsync<StockCostingDto>(_client.HttpClient, $"{CompanyBase}/reports/stock-costing",
                new { method = value.Value == "Default" ? null : value.Value });
            // After a successful save only the report is reloaded; the selection already shows the
            // new method.
            await LoadReportAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = "The stock valuation method was not changed: " + ErpApi.Friendly(ex);
            await LoadStockOptionsAsync();
        }
    }

    [RelayCommand]
    public void OpenStockValuationHistory() => RequestOpenStockValuationHistory?.Invoke();

    // ---- property change hooks -------------------------------------------------------------

    partial void OnModeChanged(FinancialReportMode value)
    {
        // The From/To labels and the notes all depend on the mode.
        OnPropertyChanged(nameof(FromLabel));
        OnPropertyChanged(nameof(ToLabel));
        RaiseNotes();
    }

    /// <summary>
    /// Both date hooks go through the debounce, so setting From and then To quickly leads to one
    /// load.
    /// </summary>
    partial void OnFromDateChanged(DateOnly value) => ScheduleReload();
    partial void OnToDateChanged(DateOnly value) => ScheduleReload();
    partial void OnDifferenceChanged(decimal value) => RaiseNotes();
    /// <summary>
    /// Each *Text property formats a stored total, so it has to be raised whenever that total
    /// changes.
    /// </summary>
    partial void OnTradingTotalChanged(decimal value) => OnPropertyChanged(nameof(TradingTotalText));
    partial void OnPlTotalChanged(decimal value) => OnPropertyChanged(nameof(PlTotalText));
    partial void OnTotalLiabilitiesChanged(decimal value) => OnPropertyChanged(nameof(TotalLiabilitiesText));
    partial void OnTotalAssetsChanged(decimal value) => OnPropertyChanged(nameof(TotalAssetsText));
    partial void OnIsBalanceSheetBalancedChanged(bool value) => RaiseNotes();
    partial void OnStockFromLedgerChanged(bool value) => RaiseNotes();
    partial void OnHasDataChanged(bool value) => RaiseNotes();

    /// <summary>
    /// A new chip year rebuilds the chips but does not change the dates, so the report stays on its
    /// period until a chip is picked.
    /// </summary>
    partial void OnChipYearChanged(int value)
    {
        OnPropertyChanged(nameof(ChipYearText));
        OnPropertyChanged(nameof(CanStepYearForward));
        BuildPeriodChips();
    }

    // ---- column selection (Trial Balance) --------------------------------------------------

    public bool ShowTbOpening { get => _showTbOpening; set => SetTbColumn(ref _showTbOpening, value, nameof(ShowTbOpening)); }
    public bool ShowTbDebit { get => _showTbDebit; set => SetTbColumn(ref _showTbDebit, value, nameof(ShowTbDebit)); }
    public bool ShowTbCredit { get => _showTbCredit; set => SetTbColumn(ref _showTbCredit, value, nameof(ShowTbCredit)); }
    public bool ShowTbClosing { get => _showTbClosing; set => SetTbColumn(ref _showTbClosing, value, nameof(ShowTbClosing)); }

    /// <summary>How many of the four amount columns are shown — the Columns (n) button shows it.</summary>
    public string TbColumnsText => $"Columns ({TbShown.Count(x => x)} of 4)";

    /// <summary>
    /// Refuses to hide the last visible column. For example, with only Closing on, unchecking it
    /// finds a count of 1 and is turned back. Any accepted change is saved as the four-character
    /// mask, and a failure to save is ignored.
    /// </summary>
    private void SetTbColumn(ref bool field, bool value, string name)
    {
        if (field == value) return;
        if (!value && new[] { _showTbOpening, _showTbDebit, _showTbCredit, _showTbClosing }.Count(x => x) <= 1)
        {
            // The checkbox is switched back once the current gesture is over.
            Dispatcher.UIThread.Post(() => OnPropertyChanged(name));
            StatusMessage = "At least one amount column is kept on the Trial Balance.";
            return;
        }
        field = value;
        OnPropertyChanged(name);
        OnPropertyChanged(nameof(TbColumnsText));
        try
        {
            char B(bool b) => b ? '1' : '0';
            _settings.Set(TbColumnsKey, $"{B(_showTbOpening)}{B(_showTbDebit)}{B(_showTbCredit)}{B(_showTbClosing)}");
        }
        catch
        {
        }
    }

    private void LoadTbColumns()
    {
        string? bits = null;
        try { bits = _settings.Get<string>(TbColumnsKey); }
        catch
        {
        }
        // A missing, wrongly sized, non-binary or all-zero value falls back to all four columns,
        // so the at-least-one rule also holds for saved data.
        if (bits is null || bits.Length != 4 || !bits.All(c => c is '0' or '1') || !bits.Contains('1')) bits = "1111";
        // The fields are written directly, so loading does not write the value back to the
        // settings.
        _showTbOpening = bits[0] == '1';
        _showTbDebit = bits[1] == '1';
        _showTbCredit = bits[2] == '1';
        _showTbClosing = bits[3] == '1';
        foreach (var n in new[] { nameof(ShowTbOpening), nameof(ShowTbDebit), nameof(ShowTbCredit), nameof(ShowTbClosing), nameof(TbColumnsText) })
            OnPropertyChanged(n);
    }

    /// <summary>Bring every column back.</summary>
    [RelayCommand]
    public void ShowAllTbColumns()
    {
        _showTbOpening = _showTbDebit = _showTbCredit = _showTbClosing = true;
        try { _settings.Set(TbColumnsKey, "1111"); }
        catch
        {
        }
        foreach (var n in new[] { nameof(ShowTbOpening), nameof(ShowTbDebit), nameof(ShowTbCredit), nameof(ShowTbClosing), nameof(TbColumnsText) })
            OnPropertyChanged(n);
    }

    /// <summary>
    /// Index order (opening, debit, credit, closing) matches TbHeaders and the cell arrays built
    /// for export.
    /// </summary>
    private bool[] TbShown => [_showTbOpening, _showTbDebit, _showTbCredit, _showTbClosing];

    /// <summary>
    /// The two radio buttons bind the two properties, so one of them must never be set without
    /// raising the other. The choice is remembered per report.
    /// </summary>
    private void SetDetailed(bool detailed)
    {
        // The hand-set open/closed state is cleared, so the new view's default applies to every
        // group.
        IsDetailedView = detailed;
        OnPropertyChanged(nameof(IsDetailedChoice));
        OnPropertyChanged(nameof(IsCondensedView));
        try { _settings.Set(DetailedKey, detailed); } catch { }
        _groupState.Clear();
        // The view is rebuilt from the last fetched report, without a new server call.
        RenderFromCache();
    }

    [RelayCommand]
    public void ToggleDetailedView() => SetDetailed(!IsDetailedView);

    /// <summary>
    /// Fired by every date change. The banner and chip selection are refreshed even while reloads
    /// are suspended. A load starts only if no later change arrives within 350 ms: a change taking
    /// ticket 5 and another taking ticket 6 within that time leave the first one to wake, see 5 ≠ 6
    /// and return.
    /// </summary>
    private async void ScheduleReload()
    {
        OnPropertyChanged(nameof(PeriodText));
        UpdateChipSelection();
        if (_suspendReload) return;
        var ticket = ++_reloadTicket;
        await Task.Delay(350);
        if (ticket != _reloadTicket) return;
        await LoadReportAsync();
    }

    /// <summary>
    /// Lets a run of date changes settle before the report is rebuilt; only the last change
    /// within the delay triggers a reload.
    /// </summary>
    private int _reloadTicket;
    private bool _suspendReload; // true while a period/preset changes both dates at once

    [RelayCommand]
    public async Task LoadReportAsync()
    {
        var companyId = _settings.Get<Guid?>("ActiveCompanyId");
        if (companyId is null || companyId.Value == Guid.Empty) { ErrorMessage = "No company is open. Use File > Switch Company first."; return; }
        if (!IsBalanceSheet && FromDate > ToDate) { ErrorMessage = "The From date is after the To date."; return; }

        // Taken before any await, so a load started later always holds a higher ticket than this
        // one.
        var ticket = ++_loadTicket;
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            StatusMessage = Mode switch
            {
                FinancialReportMode.TrialBalance => "Building the Trial Balance...",
                FinancialReportMode.ProfitAndLoss => "Building the Profit & Loss statement...",
                _ => "Building the Balance Sheet..."
            };

            // Each loader checks the ticket itself before writing figures or caches, because it
            // awaits two calls.
            switch (Mode)
            {
                case FinancialReportMode.TrialBalance:
                    await LoadTrialBalanceAsync(companyId.Value, ticket);
                    break;
                case FinancialReportMode.ProfitAndLoss:
                    await LoadProfitAndLossAsync(companyId.Value, ticket);
                    break;
                case FinancialReportMode.BalanceSheet:
                    await LoadBalanceSheetAsync(companyId.Value, ticket);
                    break;
            }

            // The user may have moved to another period while this one was being calculated.
            // Its figures are discarded rather than corrected afterwards.
            if (ticket != _loadTicket) return;
            StatusMessage = $"Updated at {DateTime.Now:T}";
            OnPropertyChanged(nameof(PeriodText));
        }
        catch (Exception ex)
        {
            // A failure of a superseded load is dropped so it cannot overwrite the state of the
            // newer load.
            if (ticket != _loadTicket) return;
            ErrorMessage = ErpApi.Friendly(ex);
            StatusMessage = string.Empty;
        }
        finally
        {
            // Only the newest load clears the busy flag; a stale load finishing first would
            // otherwise hide the indicator while the current one is still running.
            if (ticket == _loadTicket) IsLoading = false;
        }
    }

    // The last loaded balances. The condensed/detailed switch rebuilds the screen from these
    // instead of asking the server again — a number must not need a second trip to be seen.
    private TrialBalanceDto? _cachedTb;
    private ProfitAndLossDto? _cachedPl;
    private BalanceSheetDto? _cachedBs;
    /// <summary>
    /// Shared by all three reports and by the exports to nest ledgers under their groups; it is
    /// refreshed on every load.
    /// </summary>
    private IReadOnlyCollection<AccountGroupDto>? _cachedGroups;

    /// <summary>
    /// Uses only the cache of the current mode. Before that mode's first load nothing is rebuilt,
    /// and the screen keeps what it had.
    /// </summary>
    private void RenderFromCache()
    {
        switch (Mode)
        {
            case FinancialReportMode.TrialBalance when _cachedTb is not null:
                PopulateTrialBalanceLines(_cachedTb);
                break;
            case FinancialReportMode.ProfitAndLoss when _cachedPl is not null:
                PopulateProfitAndLossLines(_cachedPl, _cachedGroups);
                break;
            case FinancialReportMode.BalanceSheet when _cachedBs is not null:
                PopulateBalanceSheetLines(_cachedBs);
                break;
        }
    }

    // -------------------------------------------------------------------------
    // Trial Balance
    // -------------------------------------------------------------------------
    private async Task LoadTrialBalanceAsync(Guid companyId, int ticket)
    {
        // The balances and then the group tree are awaited before the ticket is checked, so a
        // stale result writes neither the cache nor the totals.
        var tb = await _client.Reports.GetTrialBalanceAsync(companyId, ToDate, FromDate);
        await EnsureGroupsAsync(companyId);
        if (ticket != _loadTicket) return;
        _cachedTb = tb;
        TotalDebit = tb.TotalDebit;
        TotalCredit = tb.TotalCredit;
        // For example, a debit of 100 and a credit of 90.50 give a Difference of 9.50, which
        // raises the mismatch note.
        Difference = Math.Abs(tb.TotalDebit - tb.TotalCredit);
        PopulateTrialBalanceLines(tb);
    }

    /// <summary>Fetches the company's group tree, which both reports build their folders from.</summary>
    private async Task EnsureGroupsAsync(Guid companyId)
    {
        // Called on every load, so group edits made elsewhere appear on the next refresh.
        try { _cachedGroups = await _client.AccountGroups.GetAllAsync(companyId); }
        catch
        {
            // Keep whatever the last build used; with nothing loaded yet, fall back to an empty list.
            _cachedGroups ??= Array.Empty<AccountGroupDto>();
        }
    }
    /// <summary>
    /// Adapts the cached groups to the tree builder's input; with no groups loaded yet it yields
    /// none.
    /// </summary>
    private IEnumerable<AccountGroupInfo> GroupInfos() =>
        (_cachedGroups ?? Array.Empty<AccountGroupDto>()).Select(g => new AccountGroupInfo(g.Id, g.Name, g.ParentGroupId));

    private static string Bal(decimal debit, decimal credit) => Fmt.Bal(debit, credit);

    /// <summary>
    /// Tally prints an opening-balance mismatch as "Difference in Opening Balances". That row is
    /// not a ledger and cannot be opened.
    /// </summary>
    private static bool IsDifferenceName(string name) =>
        name.Contains("difference in opening", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The four columns in the order they are set out everywhere in this application:
    /// Opening Balance, Transactions Debit, Transactions Credit, Closing Balance.
    /// </summary>
    private void PopulateTrialBalanceLines(TrialBalanceDto tb)
    {
        // Each ledger carries six values (opening debit and credit, transaction debit and credit,
        // closing debit and credit), and the tree builder is told to total all six per group.
        Lines.Clear();
        var roots = AccountTree.Build(GroupInfos(), tb.Lines.Select(l => new AccountTreeLine(
            l.LedgerId, l.LedgerName, l.GroupId, l.GroupName,
            new[] { l.OpeningDebit, l.OpeningCredit, l.TransactionDebit, l.TransactionCredit, l.Debit, l.Credit })), 6);

        // Renames any group matching Stock in Hand, with spaces, hyphens or neither
        // ("Stock-in-Hand", "StockInHand"), to Opening Stock at every depth. This happens before
        // the rows are built.
        void Rename(IEnumerable<AccountTreeNode> nodes)
        {
            foreach (var n in nodes)
            {
                if (Regex.IsMatch(n.GroupName.Trim(), @"^stock[\s-]*in[\s-]*hand$", RegexOptions.IgnoreCase))
                    n.GroupName = "Opening Stock";
                Rename(n.Children);
            }
        }

        // A leaf group is shown as a single row that opens its first ledger, unless it is a
        // difference row. Other groups add their own row and, when open, their child groups first
        // and then their ledgers one level deeper.
        void Walk(AccountTreeNode n, int level)
        {
            var v = n.Values;
            var isDiff = IsDifferenceName(n.GroupName);
            if (n.IsLeafGroup)
            {
                // Opening and closing are shown as one balance each from their debit and credit
                // pair, while the transaction columns are plain amounts.
                Lines.Add(new FinancialLineDisplayItem(n.GroupName, level, Bal(v[0], v[1]), Fmt.Amt(v[2]), Fmt.Amt(v[3]), Bal(v[4], v[5]),
                    isDiff ? null : n.Ledgers[0].LedgerId, true, false, n.GroupId, false, false, isDiff));
                return;
            }

            // A group with nothing under it gets no expand arrow and is never opened.
            var canExpand = n.Children.Count + n.Ledgers.Count > 0;
            var open = canExpand && IsGroupExpanded(n.GroupId, level);
            Lines.Add(new FinancialLineDisplayItem(n.GroupName, level, Bal(v[0], v[1]), Fmt.Amt(v[2]), Fmt.Amt(v[3]), Bal(v[4], v[5]),
                null, true, false, n.GroupId, canExpand, open, isDiff));
            if (!open) return;

            foreach (var child in n.Children) Walk(child, level + 1);
            foreach (var l in n.Ledgers)
            {
                var lv = l.Values;
                // A ledger with an empty id is treated like a difference row: marked as not a
                // ledger and not openable.
                var lDiff = IsDifferenceName(l.LedgerName) || l.LedgerId == Guid.Empty;
                Lines.Add(new FinancialLineDisplayItem(l.LedgerName, level + 1, Bal(lv[0], lv[1]), Fmt.Amt(lv[2]), Fmt.Amt(lv[3]), Bal(lv[4], lv[5]),
                    lDiff ? null : l.LedgerId, false, false, null, false, false, lDiff));
            }
        }

        Rename(roots);
        foreach (var r in roots) Walk(r, 0);

        // Grand Total is every root in one row.
        var grand = new decimal[6];
        foreach (var r in roots)
            for (var i = 0; i < 6; i++) grand[i] += r.Values[i];
        // The total row is kept apart from Lines so it can be pinned below the list; export reuses
        // its formatted strings.
        TotalLine = new("Grand Total", 0, Bal(grand[0], grand[1]), Fmt.Amt(grand[2]), Fmt.Amt(grand[3]), Bal(grand[4], grand[5]),
            null, false, true, null, false, false, false);

        // An empty tree leaves HasData false, which hides the notes and blocks export.
        HasLines = Lines.Count > 0;
        HasData = HasLines;
    }

    // -------------------------------------------------------------------------
    // Profit & Loss
    // -------------------------------------------------------------------------
    private async Task LoadProfitAndLossAsync(Guid companyId, int ticket)
    {
        // Fetches the statement and then the group tree. As in the other loaders, the ticket is
        // checked only after both calls have returned.
        var pl = await _client.Reports.GetProfitAndLossAsync(companyId, FromDate, ToDate);
        await EnsureGroupsAsync(companyId);
        if (ticket != _loadTicket) return;
        _cachedPl = pl;

        GrossProfit = pl.GrossProfit;
        NetProfit = pl.NetProfit;
        // Revenue and expenses each add the direct and indirect totals; opening and closing stock
        // are not included.
        TotalRevenue = pl.DirectIncomeTotal + pl.IndirectIncomeTotal;
        TotalExpenses = pl.DirectExpenseTotal + pl.IndirectExpenseTotal;
        // Both margins are taken against direct income only, not against total revenue.
        GrossProfitMargin = FinancialFigures.MarginPercent(GrossProfit, pl.DirectIncomeTotal);
        NetProfitMargin = FinancialFigures.MarginPercent(NetProfit, pl.DirectIncomeTotal);
        StockFromLedger = pl.StockFromLedger;

        PopulateProfitAndLossLines(pl, _cachedGroups);
    }

    /// <summary>
    /// Indentation now comes from the real group path, not the revenue/expense column,
    /// so a sub-group folded under Expenses is nested correctly.
    /// </summary>
    private void AddTreeLines(IList<TAccountLineItem> target, IEnumerable<(Guid LedgerId, string LedgerName, Guid GroupId, string? GroupName, decimal Amount)> lines)
    {
        foreach (var node in AccountTree.Build(GroupInfos(), lines.Select(l => new AccountTreeLine(l.LedgerId, l.LedgerName, l.GroupId, l.GroupName, new[] { l.Amount })), 1))
            Walk(node, 0);

        void Walk(AccountTreeNode n, int level)
        {
            var isDiff = IsDifferenceName(n.GroupName);
            if (n.IsLeafGroup)
            {
                var id = isDiff ? null : (Guid?)n.Ledgers[0].LedgerId;
                target.Add(new TAccountLineItem(n.GroupName, n.Values[0], id, IsGroup: level == 0, IsResult: false,
                    IsChild: level > 0, Level: level, GroupId: n.GroupId, IsDifference: isDiff, IsHeader: true, OpensStockSummary: IsStockName(n.GroupName)));
                return;
            }
            // Same open/closed rule as the trial balance: only a group with children or ledgers
            // can expand, and its state comes from IsGroupExpanded.
            var canExpand = n.Children.Count + n.Ledgers.Count > 0;
            var open = canExpand && IsGroupExpanded(n.GroupId, level);
            target.Add(new TAccountLineItem(n.GroupName, n.Values[0], null, IsGroup: true, IsResult: false,
                IsChild: level > 0, Level: level, GroupId: n.GroupId, CanExpand: canExpand, IsExpanded: open, IsDifference: isDiff, IsHeader: true));
            if (!open) return;

            foreach (var child in n.Children) Walk(child, level + 1);
            foreach (var l in n.Ledgers)
            {
                // A ledger with an empty id or a difference name gets no ledger id, so it cannot
                // be drilled.
                var lDiff = IsDifferenceName(l.LedgerName) || l.LedgerId == Guid.Empty;
                target.Add(new TAccountLineItem(l.LedgerName, l.Values[0], lDiff ? null : l.LedgerId, IsGroup: false, IsResult: false,
                    IsChild: true, Level: level + 1, IsDifference: lDiff, OpensStockSummary: IsStockName(l.LedgerName)));
            }
        }
    }

    /// <summary>
    /// True when the row is an opening/closing stock balance. The balance is the stock
    /// itself, not a bill, so clicking it goes to the Stock Summary rather than a Ledgers
    /// Report — a stock group is never a real ledger, and never has vouchers to list.
    /// </summary>
    private static bool IsStockName(string name)
    {
        // Matching is case-insensitive on the trimmed name. "Closing Stock - Raw" matches by
        // substring, while a bare "stock" must be the whole name, so "Stocks" does not match.
        var n = name.Trim().ToLowerInvariant();
        return n.Contains("stock in hand") || n.Contains("stock-in-hand") || n.Contains("stock in trade")
            || n.Contains("opening stock") || n.Contains("closing stock") || n == "stock";
    }

    /// <summary>
    /// Passes no group name, unlike the balance sheet lines, which carry their DTO's group name.
    /// </summary>
    private static IEnumerable<(Guid LedgerId, string LedgerName, Guid GroupId, string? GroupName, decimal Amount)> Pl(IEnumerable<ProfitAndLossLineDto> lines)
        => lines.Select(l => (l.LedgerId, l.LedgerName, l.GroupId, (string?)null, l.Amount));

    private void PopulateProfitAndLossLines(ProfitAndLossDto pl, IReadOnlyCollection<AccountGroupDto>? _)
    {
        // All four sides are rebuilt on each render. The order of adds sets the on-screen order:
        // stock first, then the tree, then the carried result.
        TradingLeftLines.Clear(); TradingRightLines.Clear(); PlLeftLines.Clear(); PlRightLines.Clear();

        // Opening stock leads the debit column, closing stock the credit column, and the
        // per-category lines beneath each (detailed view) break the figure down by stock group.
        if (pl.OpeningStock != 0)
        {
            // The per-group stock breakdown is added only in the detailed view and skips groups
            // whose value is zero.
            TradingLeftLines.Add(new TAccountLineItem("Opening Stock", pl.OpeningStock, null, IsGroup: true, IsResult: false, IsChild: false, Level: 0, GroupId: null, OpensStockSummary: true));
            if (IsDetailedView)
                foreach (var g in (pl.StockGroups ?? Array.Empty<StockGroupValuationDto>()).Where(g => g.OpeningValue != 0))
                    TradingLeftLines.Add(new TAccountLineItem(g.GroupName, g.OpeningValue, null, IsGroup: false, IsResult: false, IsChild: true, Level: 1, GroupId: null, IsStockDetail: true));
        }
        AddTreeLines(TradingLeftLines, Pl(pl.DirectExpenses));
        // A gross profit, including zero, goes on the debit side to balance the Trading account; a
        // gross loss goes on the credit side.
        if (pl.GrossProfit >= 0)
            TradingLeftLines.Add(new TAccountLineItem("Gross Profit c/o", pl.GrossProfit, null, IsGroup: false, IsResult: true, IsChild: false, AccentColor: ProfitGreen));
        AddTreeLines(TradingRightLines, Pl(pl.DirectIncomes));
        if (pl.ClosingStock != 0)
        {
            TradingRightLines.Add(new TAccountLineItem("Closing Stock", pl.ClosingStock, null, IsGroup: true, IsResult: false, IsChild: false, Level: 0, GroupId: null, OpensStockSummary: true));
            if (IsDetailedView)
                foreach (var g in (pl.StockGroups ?? Array.Empty<StockGroupValuationDto>()).Where(g => g.ClosingValue != 0))
                    TradingRightLines.Add(new TAccountLineItem(g.GroupName, g.ClosingValue, null, IsGroup: false, IsResult: false, IsChild: true, Level: 1, GroupId: null, IsStockDetail: true));
        }
        if (pl.GrossProfit < 0)
            TradingRightLines.Add(new TAccountLineItem("Gross Loss c/o", -pl.GrossProfit, null, IsGroup: false, IsResult: true, IsChild: false, AccentColor: LossRed));
        // Both sides carry the same total once the carried result is added. For example, direct
        // expenses of 700 plus opening stock of 100 give 800, and direct income of 900 plus
        // closing stock of 150 give 1050; the gross profit of 250 brings the left side to 1050
        // too.
        TradingTotal = Math.Max(pl.DirectExpenseTotal + pl.OpeningStock, pl.DirectIncomeTotal + pl.ClosingStock);

        // The gross result is brought forward to the opposite side of the Profit & Loss account
        // from where it was carried out of the Trading account.
        if (pl.GrossProfit < 0)
            PlLeftLines.Add(new TAccountLineItem("Gross Loss b/f", -pl.GrossProfit, null, IsGroup: false, IsResult: true, IsChild: false, AccentColor: LossRed));
        AddTreeLines(PlLeftLines, Pl(pl.IndirectExpenses));
        if (pl.NetProfit >= 0)
            PlLeftLines.Add(new TAccountLineItem("Net Profit", pl.NetProfit, null, IsGroup: false, IsResult: true, IsChild: false, AccentColor: ProfitGreen));
        if (pl.GrossProfit >= 0)
            PlRightLines.Add(new TAccountLineItem("Gross Profit b/f", pl.GrossProfit, null, IsGroup: false, IsResult: true, IsChild: false, AccentColor: ProfitGreen));
        AddTreeLines(PlRightLines, Pl(pl.IndirectIncomes));
        if (pl.NetProfit < 0)
            PlRightLines.Add(new TAccountLineItem("Net Loss", -pl.NetProfit, null, IsGroup: false, IsResult: true, IsChild: false, AccentColor: LossRed));

        // Rebuilds each side's total from the figures placed on it. For example, a gross profit of
        // 250, indirect expenses of 100, indirect income of 20 and a net profit of 170 give a left
        // side of 100 + 170 = 270 and a right side of 250 + 20 = 270.
        var left = (pl.GrossProfit < 0 ? -pl.GrossProfit : 0) + pl.IndirectExpenseTotal + (pl.NetProfit >= 0 ? pl.NetProfit : 0);
        var right = (pl.GrossProfit >= 0 ? pl.GrossProfit : 0) + pl.IndirectIncomeTotal + (pl.NetProfit < 0 ? -pl.NetProfit : 0);
        PlTotal = Math.Max(left, right);
        // Set even when no rows were added, so an empty period can still be exported.
        HasData = true;
    }

    // -------------------------------------------------------------------------
    // Balance Sheet
    // -------------------------------------------------------------------------
    private async Task LoadBalanceSheetAsync(Guid companyId, int ticket)
    {
        // The balance sheet asks only for ToDate; FromDate plays no part in its figures.
        var bs = await _client.Reports.GetBalanceSheetAsync(companyId, ToDate);
        await EnsureGroupsAsync(companyId);
        if (ticket != _loadTicket) return;
        _cachedBs = bs;

        TotalLiabilities = bs.TotalLiabilities;
        TotalAssets = bs.TotalAssets;
        // Totals of 1000 and 999.995 count as balanced, since their difference of 0.005 is under
        // 0.01.
        BalanceSheetDifference = Math.Abs(TotalAssets - TotalLiabilities);
        IsBalanceSheetBalanced = BalanceSheetDifference < 0.01m;
        StockFromLedger = bs.StockFromLedger;

        // Working Capital is CURRENT assets less CURRENT liabilities — not all assets less all
        // liabilities, which for a company with fixed assets would be wrong. The split is by the
        // group.
        WorkingCapital = Fin.WorkingCapital(
            bs.Assets.Select(a => new Fin.Line(a.GroupId, a.Amount)).Concat(
            bs.Liabilities.Select(l => new Fin.Line(l.GroupId, -l.Amount))),
            (_cachedGroups ?? Array.Empty<AccountGroupDto>()).Select(g => new Fin.Group(g.Id, g.Name, g.ParentGroupId))).WorkingCapital;

        PopulateBalanceSheetLines(bs);
    }

    /// <summary>
    /// Rebuilds both sides from the group tree and places the combined Profit &amp; Loss A/c row on
    /// one side, with its opening and period parts below it in the detailed view.
    /// </summary>
    private void PopulateBalanceSheetLines(BalanceSheetDto bs)
    {
        LiabilitiesLines.Clear(); AssetsLines.Clear(); LiabilitiesPnlLines.Clear(); AssetsPnlLines.Clear();

        // ONE figure for Profit & Loss A/c — opening + period — signed onto the side it
        // balances, matching the column it is totalled in.
        var opening = bs.OpeningProfitLoss;
        var period = bs.NetProfitForPeriod;
        var pnl = opening + period;
        // A result of exactly zero stays on the liabilities side. For example, an opening of -500
        // and a period of 300 give -200, so the row goes to assets with sign -1: the total is
        // shown as 200, the opening as 500 and the period as -300.
        var pnlOnLiabilities = pnl >= 0;
        var sign = pnlOnLiabilities ? 1 : -1;

        AddTreeLines(LiabilitiesLines, bs.Liabilities.Select(l => (l.LedgerId, l.LedgerName, l.GroupId, (string?)l.GroupName, l.Amount)));
        AddTreeLines(AssetsLines, bs.Assets.Select(a => (a.LedgerId, a.LedgerName, a.GroupId, (string?)a.GroupName, a.Amount)));

        // When both parts are zero no row is added at all, so neither Pnl block shows.
        if (opening != 0 || period != 0)
        {
            var target = pnlOnLiabilities ? LiabilitiesPnlLines : AssetsPnlLines;
            target.Add(new TAccountLineItem("Profit & Loss A/c", sign * pnl, null, IsGroup: true, IsResult: false, IsChild: false, Level: 0, GroupId: null, OpensProfitAndLoss: true));
            if (IsDetailedView)
            {
                target.Add(new TAccountLineItem("Opening Balance", sign * opening, null, IsGroup: false, IsResult: false, IsChild: true, Level: 1, GroupId: null, AccentColor: "#757575"));
                target.Add(new TAccountLineItem("Current Period", sign * period, null, IsGroup: false, IsResult: false, IsChild: true, Level: 1, GroupId: null, AccentColor: "#757575"));
            }
        }

        // These flags drive the visibility of the Pnl blocks, which live outside the main side
        // lists.
        HasLiabilitiesPnl = LiabilitiesPnlLines.Count > 0;
        HasAssetsPnl = AssetsPnlLines.Count > 0;
        HasData = true;
    }

    // -------------------------------------------------------------------------
    // Shared
    // -------------------------------------------------------------------------
    /// <summary>
    /// A folder the user opened or closed keeps that state. Otherwise, Detailed opens the
    /// top-level folders and Condensed keeps every folder closed.
    /// </summary>
    private bool IsGroupExpanded(Guid groupId, int level)
    {
        if (_groupState.TryGetValue(groupId, out var s)) return s;
        return IsDetailedView && level == 0;
    }

    private void ToggleGroup(Guid groupId, bool currentlyOpen)
    {
        // Stores the inverse of the state the row showed, so a second click closes the group
        // again.
        _groupState[groupId] = !currentlyOpen;
        // Re-project from the loaded report; nothing is re-fetched.
        RenderFromCache();
    }

    /// <summary>The period a drill or opening report carries forward, in the report's own terms.</summary>
    private (DateOnly From, DateOnly To) DrillPeriod()
        => IsBalanceSheet ? (new DateOnly(ToDate.Month >= 4 ? ToDate.Year : ToDate.Year - 1, 4, 1), ToDate) : (FromDate, ToDate);

    [RelayCommand]
    public void DrillDown(FinancialLineDisplayItem? item)
    {
        if (item is null || item.IsTotal || item.IsDifference) return;
        if (item.CanExpand && item.GroupId is { } group) { ToggleGroup(group, item.IsExpanded); return; }
        // The balance of Stock-in-Hand is the stock itself, not a bill — its detail is the Stock Summary.
        if (IsStockName(item.Name)) { var (f, t) = DrillPeriod(); RequestOpenStockSummary?.Invoke(f, t); return; }
        if (item.LedgerId is { } ledger && ledger != Guid.Empty)
        {
            // For a balance sheet, the period runs from 1 April of the financial year containing
            // ToDate. A ToDate in February therefore starts the period in April of the previous
            // year.
            var (from, to) = DrillPeriod();
            RequestDrillDown?.Invoke(ledger, item.Name.Trim(), from, to);
        }
    }

    /// <summary>
    /// Expands or folds a group row, and opens the Ledgers Report for an account.
    /// </summary>
    [RelayCommand]
    public void DrillDownTAccount(TAccountLineItem? item)
    {
        if (item is null || item.IsDifference || item.IsStockDetail) return;
        if (item.CanExpand && item.GroupId is { } group) { ToggleGroup(group, item.IsExpanded); return; }

        var (from, to) = DrillPeriod();
        // The Profit & Loss A/c block shown on a Balance Sheet is the balance itself — its
        // movement is the period's result, which is what the Profit & Loss statement explains.
        if (item.OpensProfitAndLoss) { RequestOpenProfitAndLoss?.Invoke(from, to); return; }
        // A stock row opens the Stock Summary: Opening Stock is not a ledger.
        if (item.OpensStockSummary) { RequestOpenStockSummary?.Invoke(from, to); return; }
        if (item.LedgerId is { } ledger && ledger != Guid.Empty)
            RequestDrillDown?.Invoke(ledger, item.Name.Trim(), from, to);
    }

    // ---- Export (CSV / HTML) -----------------------------------------------------------

    private string ExportFolder()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElraTro Exports");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Builds export rows from the cached report of the current mode. Unlike the screen, it walks
    /// the full tree regardless of which groups are open, and the trial balance keeps the original
    /// stock group names.
    /// </summary>
    private List<(string Section, string Label, string[] Cells)> ExportRows()
    {
        var rows = new List<(string, string, string[])>();
        if (IsTrialBalance && _cachedTb is not null)
        {
            void Walk(AccountTreeNode n, int level)
            {
                var v = n.Values;
                // Every group row carries its four formatted columns; export filters them later
                // against the visible columns.
                rows.Add(("", Indent(level) + n.GroupName, new[] { Bal(v[0], v[1]), Fmt.Amt(v[2]), Fmt.Amt(v[3]), Bal(v[4], v[5]) }));
                if (n.IsLeafGroup) return;
                foreach (var c in n.Children) Walk(c, level + 1);
                foreach (var l in n.Ledgers)
                    rows.Add(("", Indent(level + 1) + l.LedgerName, new[] { Bal(l.Values[0], l.Values[1]), Fmt.Amt(l.Values[2]), Fmt.Amt(l.Values[3]), Bal(l.Values[4], l.Values[5]) }));
            }
            var tb = AccountTree.Build(GroupInfos(), _cachedTb.Lines.Select(l => new AccountTreeLine(
                l.LedgerId, l.LedgerName, l.GroupId, l.GroupName,
                new[] { l.OpeningDebit, l.OpeningCredit, l.TransactionDebit, l.TransactionCredit, l.Debit, l.Credit })), 6);
            foreach (var r in tb) Walk(r, 0);
            // The grand total reuses the formatted strings of the on-screen total row rather than
            // recomputing them.
            if (TotalLine is { } t) rows.Add(("", "Grand Total", new[] { t.OpeningBalance, t.Debit, t.Credit, t.ClosingBalance }));
            return rows;
        }

        if (IsProfitAndLoss && _cachedPl is { } pl)
        {
            // --- Trading Account (a T: Dr left, Cr right — expenses/gross profit on the debit
            //     side, incomes/gross loss on the credit side) ---
            if (pl.OpeningStock != 0)
                AddTotal(rows, "Trading Account (Dr)", "Opening Stock", pl.OpeningStock);
            // Unlike the screen, the stock group breakdown is exported whether the view is
            // detailed or condensed.
            foreach (var g in (pl.StockGroups ?? Array.Empty<StockGroupValuationDto>()).Where(g => g.OpeningValue != 0))
                AddTotal(rows, "Trading Account (Dr)", "  " + g.GroupName, g.OpeningValue);
            AddTreeRows(rows, "Trading Account (Dr)", Pl(pl.DirectExpenses));
            if (pl.GrossProfit >= 0) AddTotal(rows, "Trading Account (Dr)", "Gross Profit c/o", pl.GrossProfit);
            // The totals come from the properties set at the last load and render, so they match
            // the figures on screen.
            AddTotal(rows, "Trading Account (Dr)", "Total", TradingTotal);

            AddTreeRows(rows, "Trading Account (Cr)", Pl(pl.DirectIncomes));
            // Closing stock is written even when it is zero, while opening stock is written only
            // when it is not zero.
            AddTotal(rows, "Trading Account (Cr)", "Closing Stock", pl.ClosingStock);
            foreach (var g in (pl.StockGroups ?? Array.Empty<StockGroupValuationDto>()).Where(g => g.ClosingValue != 0))
                AddTotal(rows, "Trading Account (Cr)", "  " + g.GroupName, g.ClosingValue);
            if (pl.GrossProfit < 0) AddTotal(rows, "Trading Account (Cr)", "Gross Loss c/o", -pl.GrossProfit);
            AddTotal(rows, "Trading Account (Cr)", "Total", TradingTotal);

            // --- Profit & Loss Account ---
            if (pl.GrossProfit < 0) AddTotal(rows, "P&L Account (Dr)", "Gross Loss b/f", -pl.GrossProfit);
            AddTreeRows(rows, "P&L Account (Dr)", Pl(pl.IndirectExpenses));
            if (pl.NetProfit >= 0) AddTotal(rows, "P&L Account (Dr)", "Net Profit", pl.NetProfit);
            AddTotal(rows, "P&L Account (Dr)", "Total", PlTotal);

            if (pl.GrossProfit >= 0) AddTotal(rows, "P&L Account (Cr)", "Gross Profit b/f", pl.GrossProfit);
            AddTreeRows(rows, "P&L Account (Cr)", Pl(pl.IndirectIncomes));
            if (pl.NetProfit < 0) AddTotal(rows, "P&L Account (Cr)", "Net Loss", -pl.NetProfit);
            AddTotal(rows, "P&L Account (Cr)", "Total", PlTotal);
        }

        if (IsBalanceSheet && _cachedBs is { } bs)
        {
            // Combined result as on screen. A non-zero result of zero or more goes under
            // liabilities, and a negative one goes under assets with every part negated.
            var pnlForExport = bs.OpeningProfitLoss + bs.NetProfitForPeriod;
            AddTreeRows(rows, "Liabilities", bs.Liabilities.Select(l => (l.LedgerId, l.LedgerName, l.GroupId, (string?)l.GroupName, l.Amount)));
            if (pnlForExport >= 0 && (bs.OpeningProfitLoss != 0 || bs.NetProfitForPeriod != 0))
            {
                AddTotal(rows, "Liabilities", "Profit & Loss A/c", pnlForExport);
                AddTotal(rows, "Liabilities", "  Opening Balance", bs.OpeningProfitLoss);
                AddTotal(rows, "Liabilities", "  Current Period", bs.NetProfitForPeriod);
            }
            AddTotal(rows, "Liabilities", "Total", bs.TotalLiabilities);
            AddTreeRows(rows, "Assets", bs.Assets.Select(a => (a.LedgerId, a.LedgerName, a.GroupId, (string?)a.GroupName, a.Amount)));
            if (pnlForExport < 0)
            {
                AddTotal(rows, "Assets", "Profit & Loss A/c", -pnlForExport);
                AddTotal(rows, "Assets", "  Opening Balance", -bs.OpeningProfitLoss);
                AddTotal(rows, "Assets", "  Current Period", -bs.NetProfitForPeriod);
            }
            AddTotal(rows, "Assets", "Total", bs.TotalAssets);
        }

        return rows;
    }

    /// <summary>The hierarchy rendered as indented rows for CSV/HTML export.</summary>
    private static void AddTree(List<(string, string, string[])> rows, string section, AccountTreeNode n, int level)
    {
        // Every node is written, with its first value in amount format, indented two spaces per
        // level.
        rows.Add((section, Indent(level) + n.GroupName, new[] { Fmt.AmtZero(n.Values[0]) }));
        if (n.IsLeafGroup) return;
        foreach (var c in n.Children) AddTree(rows, section, c, level + 1);
        foreach (var l in n.Ledgers)
            rows.Add((section, Indent(level + 1) + l.LedgerName, new[] { Fmt.AmtZero(l.Values[0]) }));
    }

    /// <summary>Feeds a flat ledger list through AccountTree so the export matches the live report.</summary>
    private void AddTreeRows(List<(string, string, string[])> rows, string section, IEnumerable<(Guid LedgerId, string LedgerName, Guid GroupId, string? GroupName, decimal Amount)> lines)
    {
        // Uses the same tree builder and group list as the screen, so export groups line up with
        // the displayed groups.
        foreach (var node in AccountTree.Build(GroupInfos(), lines.Select(l => new AccountTreeLine(l.LedgerId, l.LedgerName, l.GroupId, l.GroupName, new[] { l.Amount })), 1))
            AddTree(rows, section, node, 0);
    }

    /// <summary>
    /// Level 2 gives four spaces.
    /// </summary>
    private static string Indent(int level) => new(' ', level * 2);

    private void AddTotal(List<(string, string, string[])> rows, string section, string label, decimal amount)
        => rows.Add((section, label, new[] { Fmt.AmtZero(amount) }));

    /// <summary>
    /// Balance-sheet files carry only ToDate, matching the single date that report uses.
    /// </summary>
    private string FileStem => Mode switch
    {
        FinancialReportMode.TrialBalance => $"trial-balance_{FromDate:yyyy-MM-dd}_to_{ToDate:yyyy-MM-dd}",
        FinancialReportMode.ProfitAndLoss => $"profit-and-loss_{FromDate:yyyy-MM-dd}_to_{ToDate:yyyy-MM-dd}",
        _ => $"balance-sheet_{ToDate:yyyy-MM-dd}",
    };

    [RelayCommand]
    public async Task ExportCsvAsync()
    {
        // HasData blocks an export before the first successful load.
        if (!HasData) { StatusMessage = "Nothing to export yet."; return; }
        try
        {
            // The time of day is added to the file name so that repeated exports of the same
            // period get different names.
            var path = Path.Combine(ExportFolder(), $"{FileStem}_{DateTime.Now:HHmmss}.csv");
            var csv = _exportService.GenerateCsv(ExportHeaders(), ExportRows(), ExportCells);
            await _exportService.SaveToFileAsync(path, csv);
            StatusMessage = $"Exported to {path}";
        }
        catch (Exception ex) { ErrorMessage = $"Not exported: {ex.Message}"; }
    }

    [RelayCommand]
    public async Task ExportHtmlAsync()
    {
        if (!HasData) { StatusMessage = "Nothing to print yet."; return; }
        try
        {
            // Same period wording as the banner, but without the company name, which is passed
            // separately.
            var period = IsBalanceSheet ? $"As on {ToDate:dd-MMM-yyyy}" : $"{FromDate:dd-MMM-yyyy} to {ToDate:dd-MMM-yyyy}";
            var summary = new List<(string, string)>();
            if (IsTrialBalance) { summary.Add(("Total Debit", $"₹{TotalDebit:N2}")); summary.Add(("Total Credit", $"₹{TotalCredit:N2}")); }
            else if (IsProfitAndLoss) { summary.Add(("Gross Profit", $"₹{GrossProfit:N2}")); summary.Add(("Net Profit", $"₹{NetProfit:N2}")); }
            else { summary.Add(("Total Liabilities", $"₹{TotalLiabilities:N2}")); summary.Add(("Total Assets", $"₹{TotalAssets:N2}")); }

            var html = _exportService.GenerateHtml(ReportTitle, CompanyName, period, ExportHeaders(), ExportRows(), ExportCells, summary);
            var path = Path.Combine(ExportFolder(), $"{FileStem}_{DateTime.Now:HHmmss}.html");
            await _exportService.SaveToFileAsync(path, html);
            StatusMessage = $"Print view saved to {path}";
            // The saved file is opened through the shell's default handler; if that fails the file
            // is still saved, so the error is ignored.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
        }
        catch (Exception ex) { ErrorMessage = $"Not printed: {ex.Message}"; }
    }

    /// <summary>
    /// Same order as TbShown and the cell arrays, so filtering by index keeps headers and cells
    /// aligned.
    /// </summary>
    private static readonly string[] TbHeaders = ["Opening Balance", "Transactions Debit", "Transactions Credit", "Closing Balance"];

    /// <summary>Only the columns that are shown — header and cells together, in the same order.</summary>
    private string[] ExportHeaders() => IsTrialBalance
        ? new[] { "Particulars" }.Concat(TbHeaders.Where((_, i) => TbShown[i])).ToArray()
        : new[] { "Section", "Particulars", "Amount" };

    private object[] ExportCells((string Section, string Label, string[] Cells) r)
    {
        // Rows of the other reports are written as section, label and then the amount cell.
        if (!IsTrialBalance) return new object[] { r.Section, r.Label }.Concat(r.Cells).ToArray();
        var shown = TbShown;
        // Cells beyond the four flags (index ≥ shown.Length) are always kept, so a row never loses
        // extra data.
        return new object[] { r.Label }.Concat(r.Cells.Where((_, i) => i >= shown.Length || shown[i])).ToArray();
    }

    [RelayCommand]
    public void Close() => RequestClose?.Invoke();

    /// <summary>
    /// Handles Alt+F1, F5 and Escape and returns true only for those keys; inTextInput is not
    /// consulted. F5 requires no modifiers and starts a reload without awaiting it.
    /// </summary>
    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        // Alt+F1 switches between the condensed and detailed view.
        if (key == Key.F1 && modifiers.HasFlag(KeyModifiers.Alt)) { ToggleDetailedView(); return true; }
        if (key == Key.F5 && modifiers == KeyModifiers.None) { LoadReportAsync(); return true; }
        if (key == Key.Escape) { Close(); return true; }
        return false;
    }
}
