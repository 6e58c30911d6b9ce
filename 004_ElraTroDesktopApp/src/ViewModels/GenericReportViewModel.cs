using System.Collections.ObjectModel;
using System.Linq;
using System.Globalization;
using System.Net;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Reports;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Reports.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// A generic Report Viewer (spec #9): the request, the table tabulation, and the visible columns
/// come from the selected report's <see cref="ReportDefinition"/> — one screen for every report.
/// The server stays the public boundary (same reports an external connector can call).
public partial class GenericReportViewModel : ViewModelBase, IKeyboardScreen
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly IReportExportService _export;

    // Configuration-driven report keys → saved ReportConfigurationsController keys.
    private static string ResolveConfigKey(string reportKey) => reportKey switch
    {
        "bad-debtor" => "BadDebtor",
        "key-material-supplier" => "KeyMaterialSupplier",
        "loan-details" => "LoanDetails",
        "top-receivables-debtor-balances" => "TopReceivables",
        "top-customers-month-year" => "TopCustomers",
        "top-moving-products-month" => "TopMovingItems",
        "top-supplier-list" => "TopSuppliers",
        "dealer-qty-sales-analysis" => "DealerQtySalesAnalysis",
        _ => reportKey
    };

    // -----------------------------------------------------------------------
    // Client-side re-tabulation:
    //   • detailed/condensed — toggles which group rows auto-expand:
    //     _toggled holds group keys whose state is INVERTED from the default
    //     (detailed → everything open; condensed → everything closed;
    //     double-click a group row toggles just that one).
    //   • what's shown is derived from the tree + that state + the quick
    //     filter — the source table is never mutated, so toggling back and
    //     forth is lossless.
    //   • quick filter — substring match across every cell; matching rows
    //     and the structural total/header rows are kept.
    // -----------------------------------------------------------------------

    public bool ShowAnalysisButton => ShowMovementAnalysis || (Definition?.AccountAnalysis ?? false);

    // The GSTIN scope picker loads asynchronously, off the critical path. `_gstinLoad` tags each
    // attempt so a window closed mid-flight — or a company switched while it was in focus — can't
    // overwrite the new scope with the previous one. (compliance C1)
    private async Task LoadGstinChoicesAsync()
    {
        // Each call takes a fresh ticket before its first await, so a later call or a Configure
        // for a non-GSTIN report makes every earlier result stale.
        var load = ++_gstinLoad;
        GstinChoices.Clear();
        GstinChoices.Add(AllGstins);
        SelectedGstinChoice = AllGstins;
        ShowGstinPicker = false;
        var companyId = _settings.Get<Guid?>("ActiveCompanyId");
        if (companyId is null || companyId == Guid.Empty) return;
        try
        {
            var gstins = await _client.Compliance.GetGstinsAsync(companyId.Value);
            // A newer load has started since this request went out; writing now would add the old
            // company's GSTINs to the new list.
            if (load != _gstinLoad) return; // superseded
            foreach (var g in gstins) GstinChoices.Add($"{g.Gstin} - {g.Label}");
            // A single registration needs no choice, so the picker shows only when there are two
            // or more.
            ShowGstinPicker = gstins.Count > 1;
        }
        catch { if (load == _gstinLoad) ShowGstinPicker = false; }
    }

    /// <summary>For single-page layout reports (balance-sheet)
    /// the tab strip over stacked tables is replaced by one
    /// scrollable stack — the tables ARE the report (Statutory
    /// Balance Sheet = Liabilities then Assets); tab-paging it
    /// hides half the statement behind clicking.</summary>
    public bool ShowTableTabs => HasMultipleTables && !IsSinglePage;

    /// <summary>Same flag, other polarity — for the scrollable-stack
    /// view of the selected table (tabs OR one stack
    /// of EVERY table, never both; record 1027-1029).</summary>
    public bool ShowSingleTable => !IsSinglePage;

    public event Action? TablesReloaded;

    // Detailed/Condensed is a mutually exclusive pair —
    // looks like one, acts like one; the other is just greyed out.
    // IsDetailed stays the single source of truth the table expansion
    // is built from; the two choices mirror it.
    public string DetailedButtonText => IsDetailed ? "Condensed (Alt+F1)" : "Detailed (Alt+F1)";

    /// <summary>
    /// Both choices bind as a radio pair. Unchecking the active one raises change instead of
    /// toggling, so the view snaps back and exactly one stays checked.
    /// </summary>
    public bool IsCondensedChoice
    {
        get => !IsDetailed;
        set { if (value && IsDetailed) ToggleDetailed(); else OnPropertyChanged(); }
    }

    public bool IsDetailedChoice
    {
        get => IsDetailed;
        set { if (value && !IsDetailed) ToggleDetailed(); else OnPropertyChanged(); }
    }

    // "HEADER: COMPANY(dynamic) ... PERIOD(dynamic)" (record 1027):
    // ONE continuous line, segments separated by ·.
    public string HeaderLine =>
        string.Join("  ·  ", new[] { CompanyName, PeriodText }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

    // The picker changes (group / item group / ledger / category), the dates and the threshold field reload the report through a debounce;
    // each change restarts the wait (S7-UIUX-CODE.md).
    private int _reloadTicket;

    /// Tags each report load so a response that finishes after a newer load started is dropped.
    private int _loadTicket;

    /// <summary>Picker reloads (From/To date, group/item group, threshold) wait here this
    /// long before firing, and each change RESTARTS the wait — so picking, say, the From date
    /// and then the To date fires ONE load instead of one load per change. The table stays on
    /// screen until the debounce settles.</summary>
    private async void ScheduleReload(int delayMs)
    {
        // While the report is still initialising or a shortcut is setting several values at once,
        // changes are dropped here; the caller runs its own single load afterwards.
        if (!_ready || _suspendAutoReload) return;
        // Each change takes a new ticket. Only the last change within the delay still holds the
        // current ticket when its wait ends. For example, a From change at 0 ms and a To change at
        // 200 ms give one load at 550 ms.
        var ticket = ++_reloadTicket;
        await Task.Delay(delayMs);
        // Re-checks _ready because a Configure during the wait closes the gate again.
        if (ticket != _reloadTicket || !_ready) return;
        await LoadAsync();
    }

    public ReportDefinition? Definition { get; private set; }

    public event Action? RequestClose;
    public event Action? RequestOpenConfiguration;
    public event Action<Guid?, string, DateOnly?, DateOnly?>? RequestOpenLedgerStatement;

    /// The period a ledger drill opens with: the report's own From/To, or for an as-on report
    /// the financial year up to that date.
    private (DateOnly? From, DateOnly? To) DrillPeriod()
    {
        // A period report drills over its own dates, truncated to the calendar day.
        if (ShowPeriod && FromDate is not null && ToDate is not null)
            return (DateOnly.FromDateTime(FromDate.Value.Date), DateOnly.FromDateTime(ToDate.Value.Date));
        if (ShowAsOf && AsOfDate is not null)
        {
            var bs = DateOnly.FromDateTime(AsOfDate.Value.Date);
            // The financial year starts on 1 April. As on 15-Feb-2025 gives 01-Apr-2024, and as on
            // 10-May-2025 gives 01-Apr-2025.
            var fyFrom = bs.Month >= 4 ? bs.Year : bs.Year - 1;
            return (new DateOnly(fyFrom, 4, 1), bs);
        }
        return (null, null);
    }

    public event Action<Guid>? RequestOpenVoucher;
    public event Action<Guid?>? RequestOpenStockQuery;

    // The screen opens blank and is interactive the instant it appears — defaults
    // fill in when (and only if) the report's server scope arrives.
    [ObservableProperty] private string _title = "Report";
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private DateTimeOffset? _asOfDate = DateTimeOffset.Now;
    [ObservableProperty] private string _daysThresholdText = string.Empty;

    /// The report period; each change schedules a debounced reload.
    [ObservableProperty] private DateTimeOffset? _fromDate;
    [ObservableProperty] private DateTimeOffset? _toDate;

    /// <summary>
    /// The date pickers change one value at a time; the 350 ms wait folds a From-then-To edit into
    /// one request.
    /// </summary>
    partial void OnFromDateChanged(DateTimeOffset? value) => ScheduleReload(350);
    partial void OnToDateChanged(DateTimeOffset? value) => ScheduleReload(350);
    partial void OnAsOfDateChanged(DateTimeOffset? value) => ScheduleReload(350);

    partial void OnDaysThresholdTextChanged(string value)
    {
        // Text that is not a positive whole number, such as half-typed or blank input, never
        // reloads. It waits longer than the pickers do because the user is still typing.
        if (int.TryParse(value, out var days) && days > 0) ScheduleReload(700);
    }

    public ObservableCollection<string> RateChoices { get; } = [];
    [ObservableProperty] private string _selectedRateChoice = AllRates;

    /// GSTIN scope of a compliance report — the "anchor GSTIN dropdown".
    /// "All GSTINs" is the whole company.
    public ObservableCollection<string> GstinChoices { get; } = [];
    [ObservableProperty] private string _selectedGstinChoice = AllGstins;

    /// Which era of a data-affecting setting the report was computed under —
    /// effective-dated "Sundry Debtors as on : / Ledger Opening till : /
    /// Effective date :" header lines generalized (s1044).
    [ObservableProperty] private string _configuredScopeText = string.Empty;

    /// True when the user has picked something other than the configured/default scope —
    /// the report then says so instead of showing a configuration it isn't honouring.
    [ObservableProperty] private bool _isScopeOverridden;

    /// Quick-find over the rows currently shown; survives expand/filter re-tabulation.
    [ObservableProperty] private string _tableSearchText = string.Empty;

    partial void OnTableSearchTextChanged(string value)
    {
        FilterTableRows();
        if (IsSinglePage) TablesReloaded?.Invoke();
    }

    public ObservableCollection<PickerItem> AccountGroups { get; } = [];
    [ObservableProperty] private bool _showPeriod;
    [ObservableProperty] private bool _showAsOf;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;

    /// The company + run-time Title Bar lines (cmp-report-titlebar-guide.md): company name from the
    /// active-company setting, and PeriodText composed once per Load (N1) from the resolved dates —
    /// naming the DATE-ANCHOR (as-on vs period) so the header can't mislabel a report (N2).
    [ObservableProperty] private string _companyName = string.Empty; [ObservableProperty] private string _periodText = string.Empty;

    partial void OnCompanyNameChanged(string value) => OnPropertyChanged(nameof(HeaderLine));
    partial void OnPeriodTextChanged(string value) => OnPropertyChanged(nameof(HeaderLine));

    private bool _ready; [ObservableProperty] private ReportTable? _selectedTable;
    [ObservableProperty] private bool _hasMultipleTables;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private bool _showAccountGroupPicker;
    [ObservableProperty] private bool _showItemGroupPicker;
    [ObservableProperty] private PickerItem? _selectedAccountGroup;
    public ObservableCollection<PickerItem> ItemGroups { get; } = [];
    [ObservableProperty] private PickerItem? _selectedItemGroup;
    [ObservableProperty] private bool _showDaysThreshold;

    /// Detailed (everything open) or condensed (everything closed) for the selected table.
    [ObservableProperty] private bool _isDetailed = true;
    /// <summary>
    /// Group keys whose open state is the opposite of the IsDetailed default. An empty set means
    /// every group follows the default.
    /// </summary>
    private readonly HashSet<string> _toggled = [];

    partial void OnSelectedTableChanged(ReportTable? value)
    {
        // Toggles are keyed by the group keys of one table, so they mean nothing for another
        // table.
        _toggled.Clear();
        HasTree = value != null && value.RowInfo.Any(r => r.Key != null);
        // A null table counts as detailed. Otherwise the table's own StartCondensed flag sets the
        // opening style.
        IsDetailed = value is null || !value.StartCondensed;
        TableNote = value?.Note;
        FilterTableRows();
    }

    partial void OnHasMultipleTablesChanged(bool value) => OnPropertyChanged(nameof(ShowTableTabs));
    partial void OnSelectedAccountGroupChanged(PickerItem? value) => ScheduleReload(150);
    partial void OnSelectedItemGroupChanged(PickerItem? value) => ScheduleReload(150);

    partial void OnIsDetailedChanged(bool value)
    {
        OnPropertyChanged(nameof(DetailedButtonText));
        OnPropertyChanged(nameof(IsCondensedChoice));
        OnPropertyChanged(nameof(IsDetailedChoice));
    }

    /// The rate filter: choices are "-- All rates --" plus the statutory slabs; a chosen rate
    /// goes to the server as ratePercent on the next load. Its first item is the all-rates choice.
    [ObservableProperty] private bool _showRatePicker;
    public const string AllRates = "-- All rates --";

    /// Stock / account movement analysis (F6), and the ledger and stock-category pickers.
    [ObservableProperty] private bool _showMovementAnalysis;
    [ObservableProperty] private bool _showLedgerPicker;
    [ObservableProperty] private bool _showCategoryPicker;
    public ObservableCollection<PickerItem> Ledgers { get; } = [];
    [ObservableProperty] private PickerItem? _selectedLedger;
    public ObservableCollection<PickerItem> StockCategories { get; } = [];
    [ObservableProperty] private PickerItem? _selectedStockCategory;

    partial void OnShowMovementAnalysisChanged(bool value) => OnPropertyChanged(nameof(ShowAnalysisButton));
    partial void OnSelectedLedgerChanged(PickerItem? value) => ScheduleReload(150);
    partial void OnSelectedStockCategoryChanged(PickerItem? value) => ScheduleReload(150);

    /// Every GSTIN of the company (plus <see cref="AllGstins"/> for the whole company) — picking one
    /// switches a compliance report's output to that GSTIN's data; "All GSTINs (whole company)" covers
    /// every registration's lines. One company can hold several GSTINs and needs each one's OWN output, not a merge.
    [ObservableProperty] private bool _showGstinPicker;
    public const string AllGstins = "All GSTINs (whole company)";

    /// Tags each GSTIN load so a superseded one can't overwrite the newer choices.
    private int _gstinLoad;

    /// Period shortcuts for month-to-month reports (bad debtor, interest/aging): the last
    /// completed month and the financial year up to it, where the default window is wrong.
    [ObservableProperty] private bool _showMonthPresets;

    /// IS_MASTER_REPORT — single full-length page; the
    /// table tabstrip is gone with it (merchant customer ledger guide).
    [ObservableProperty] private bool _isSinglePage;

    partial void OnIsSinglePageChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowTableTabs));
        OnPropertyChanged(nameof(ShowSingleTable));
    }

    [ObservableProperty] private bool _hasConfiguredRule;

    /// The selected table's own note (bad-debtor guide Invariant 8).
    [ObservableProperty] private string? _tableNote;

    /// Banner above the active table — pending split-bill lines, non-GSTR-1 warnings etc. (s1015/s1045)
    [ObservableProperty] private string? _banner;

    /// The selected table has group rows that can expand/collapse.
    [ObservableProperty] private bool _hasTree;

    /// The report returned summary figures.
    [ObservableProperty] private bool _hasSummary;

    public ObservableCollection<ReportSummaryItem> Summary { get; } = [];

    public ObservableCollection<ReportTable> Tables { get; } = [];

    /// What the grid actually shows: the selected table's rows, re-tabulated
    /// client-side to the current detailed/condensed/search state.
    public ObservableCollection<ReportGridRow> DisplayedRows { get; } = [];

    private bool _suspendAutoReload;
    /// The owner's configured scope that helps THIS report, if any (chosen via "Configure this report").
    private ReportConfigurationLineDto? _matchingConfig;

    private const string AsConfiguredLabel = "(As configured)";
    private string _defaultDaysText = "90";
    /// Drives the toggle ONCE per page-build — detailed/condensed is the
    /// page style, not a per-grid flip.
    private bool? _pageDetailed;

    /// Group keys inverted from the page style — per-page.
    private readonly HashSet<string> _pageToggled = [];

    /// The source row the user last drilled from (-1: none).
    public int LastOpenedRow { get; private set; } = -1;

    public GenericReportViewModel(IElraTroClient client, ISettingsStore settings, IReportExportService export)
    {
        _client = client;
        _settings = settings;
        _export = export;
    }

    /// Sets up the viewer for the chosen report. <paramref name="from"/>/<paramref name="to"/> arrive
    /// from the Reporting Hub's "Period" control so the hub's saved period carries straight through.
    /// Null (normal menu open) keeps the per-report defaults.
    public void Configure(ReportDefinition def, DateTimeOffset? from = null, DateTimeOffset? to = null)
    {
        Definition = def;
        Title = def.Title;
        Description = def.Description;
        ShowPeriod = def.Params is ReportParams.RequiredPeriod or ReportParams.Period;
        ShowAsOf = def.Params == ReportParams.AsOf;
        ShowAccountGroupPicker = def.Picker is ReportPicker.AccountGroup or ReportPicker.AccountAndItemGroup;
        ShowItemGroupPicker = def.Picker is ReportPicker.ItemGroup or ReportPicker.AccountAndItemGroup;
        ShowDaysThreshold = def.Key.Equals("bad-debtor", StringComparison.OrdinalIgnoreCase);
        ShowRatePicker = def.RatePicker;
        ShowMovementAnalysis = def.MovementAnalysis;
        ShowLedgerPicker = def.LedgerPicker;
        ShowCategoryPicker = def.CategoryPicker;
        OnPropertyChanged(nameof(ShowAnalysisButton));
        ShowGstinPicker = false;
        // The load is fire-and-forget. When this report has no GSTIN picker, bumping the tag still
        // discards a load started by the previous report.
        if (def.GstinPicker) _ = LoadGstinChoicesAsync();
        else _gstinLoad++; // Detach from any in-flight GSTIN load.
        if (ShowRatePicker)
        {
            RateChoices.Clear();
            RateChoices.Add(AllRates);
            // The format keeps up to three decimals with no trailing zeros, so 5 shows as "5%" and
            // 0.25 as "0.25%". BuildUrl parses these labels back with the invariant culture.
            foreach (var r in GstRateChoices.Rates) RateChoices.Add($"{r:0.###}%");
            SelectedRateChoice = AllRates;
        }
        // Month presets only for period reports that open on the last completed month.
        ShowMonthPresets = def.DefaultLastCompletedMonth && ShowPeriod;
        IsSinglePage = def.SinglePage;
        // Per-page detailed/condensed: each table opens at ITS
        // own StartCondensed default until the user toggles.
        _pageDetailed = null;
        _pageToggled.Clear();
        CompanyName = _settings.Get<string>("ActiveCompanyName") ?? string.Empty;
        // A period report defaults to THIS financial year;
        // the financial year starts on 1 April, so Jan–Mar shows the year still open.
        SetPeriodThisFy();
        // A RELATIVE report defaults to an N-day window ending TODAY; absolute windows
        // (FY, calendar months, as-on dates) keep their own dates.
        if (def.DefaultPeriodDays > 0)
        {
            ToDate = new DateTimeOffset(DateTime.Today);
            // For example, DefaultPeriodDays 30 on 31-Mar gives 01-Mar to 31-Mar.
            FromDate = new DateTimeOffset(DateTime.Today.AddDays(-def.DefaultPeriodDays));
        }
        // Reports like bad-debtor open on the last COMPLETED month.
        if (def.DefaultLastCompletedMonth)
        {
            var (lcmFrom, lcmTo) = LastCompletedMonth(DateTime.Today);
            FromDate = new DateTimeOffset(lcmFrom);
            ToDate = new DateTimeOffset(lcmTo);
        }
        if (def.DefaultToday)
        {
            // Summary cards and daily journals open on today.
            FromDate = new(DateTime.Today);
            ToDate = new(DateTime.Today);
        }
        // The hub's From/To overrides the per-report defaults, so reopening a report
        // from the hub lands on the SAME period it was run with. Only when BOTH dates are present and ordered.
        if (from is not null && to is not null && from <= to)
        {
            FromDate = from;
            ToDate = to;
        }
        // The date setters above only queue debounced reloads. _ready is still false until
        // initialisation closes it, so those queued reloads drop out and no stale request fires.
        _ = InitializeReportAsync();
    }

    private async Task InitializeReportAsync()
    {
        // Closes the gate first, so the picker selections made during loading don't each schedule
        // a reload.
        _ready = false;
        await LoadConfigurationAndPickersAsync();
        // The picker/threshold setters above don't reload while the gate is closed;
        // this is the single initial report request.
        await LoadAsync();
        // The gate opens only after the first load. Any failure inside LoadAsync is caught there,
        // so it still opens.
        _ready = true;
    }

    /// Reports that must run with an explicitly chosen group (no "as configured" fallback).
    private bool RequiresExplicitGroups =>
        Definition?.Key == "dealer-qty-sales-analysis" || (Definition?.Path.Contains("{accountGroupId}") ?? false);

    /// <summary>First fetch: the owner's configured scope, then each picker. Any failure shows a note.</summary>
    private async Task LoadConfigurationAndPickersAsync()
    {
        // A configured scope decides WHAT the report returns, so the note must surface.
        // Omitting ?year= lets the server resolve the CURRENT Financial Year, so this needs no client FY math that would have to agree.
        var companyId = _settings.Get<Guid?>("ActiveCompanyId");
        if (companyId is null || companyId == Guid.Empty) return;
        try
        {
            var reportKey = Definition?.Key ?? "";
            var cfg = await _client.ReportConfigurations.GetReportConfigurationsAsync(companyId.Value);
            // A report key that has no mapping is compared as it stands, case-insensitively. No
            // match leaves _matchingConfig null.
            _matchingConfig = cfg.Reports.FirstOrDefault(r => r.ReportKey.Equals(ResolveConfigKey(reportKey), StringComparison.OrdinalIgnoreCase));
            if (ShowAccountGroupPicker)
            {
                AccountGroups.Clear();
                // Guid.Empty is a sentinel: "all groups" where the report allows it, otherwise "as
                // configured". Explicit-group reports get no such entry.
                if (Definition?.AccountPickerAllowsAll ?? false) AccountGroups.Add(new PickerItem(Guid.Empty, "(All groups)"));
                else if (!RequiresExplicitGroups) AccountGroups.Add(new PickerItem(Guid.Empty, AsConfiguredLabel)); // choice = configured group
                var groups = await _client.AccountGroups.GetAllAsync(companyId.Value);
                foreach (var g in groups.OrderBy(g => g.Name)) AccountGroups.Add(new(g.Id, g.Name));
                var cfgAcc = _matchingConfig?.AccountGroupId;
                // A configured group wins. An explicit-group report otherwise picks Sundry
                // Debtors, then the first group. The dealer report starts with nothing picked, so
                // LoadAsync asks the user to choose.
                SelectedAccountGroup = cfgAcc is not null ? AccountGroups.FirstOrDefault(g => g.Id == cfgAcc.Value)
                    : RequiresExplicitGroups ? 
                        (Definition?.Key == "dealer-qty-sales-analysis" ? null :
                         AccountGroups.FirstOrDefault(g => g.Name.Contains("Sundry Debtors", StringComparison.OrdinalIgnoreCase)) ?? AccountGroups.FirstOrDefault())
                    : AccountGroups.FirstOrDefault(g => g.Id == Guid.Empty);
            }
            if (ShowLedgerPicker)
            {
                Ledgers.Clear(); Ledgers.Add(new PickerItem(Guid.Empty, "(All ledgers)"));
                // Asks for one page of up to 100000 ledgers so the picker can list every ledger in
                // one call.
                var page = await _client.Ledgers.GetAllAsync(companyId.Value, 1, 100000);
                foreach (var l in page.Items.OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase)) Ledgers.Add(new(l.Id, l.Name));
                SelectedLedger = Ledgers[0];
            }
            if (ShowCategoryPicker)
            {
                StockCategories.Clear(); StockCategories.Add(new PickerItem(Guid.Empty, "(All categories)"));
                var cats = await _client.Inventory.GetStockCategoriesAsync(companyId.Value);
                foreach (var c in cats.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)) StockCategories.Add(new(c.Id, c.Name));
                SelectedStockCategory = StockCategories[0];
            }
            if (ShowItemGroupPicker)
            {
                ItemGroups.Clear();
                if (Definition?.ItemPickerAllowsAll ?? false) ItemGroups.Add(new PickerItem(Guid.Empty, "(All groups)"));
                else if (!RequiresExplicitGroups) ItemGroups.Add(new PickerItem(Guid.Empty, AsConfiguredLabel));
                var ig = await _client.Inventory.GetItemGroupsAsync(companyId.Value);
                foreach (var item in ig.OrderBy(ig => ig.Name)) ItemGroups.Add(new(item.Id, item.Name));
                var cfgItem = _matchingConfig?.ItemGroupId;
                SelectedItemGroup = cfgItem is not null ? ItemGroups.FirstOrDefault(ig => ig.Id == cfgItem.Value) : ItemGroups.FirstOrDefault(ig => ig.Id == Guid.Empty);
            }
            if (ShowDaysThreshold)
            {
                // Server-side window (the days go into the query, s975): only the server holds the interest ledger.
                DaysThresholdText = _matchingConfig?.DaysThreshold?.ToString() ?? _matchingConfig?.DefaultDaysValue?.ToString() ?? "90";
                // Remembered so BuildUrl can tell whether the user typed a different value.
                _defaultDaysText = DaysThresholdText;
            }
            if (_matchingConfig is not null)
            {
                HasConfiguredRule = true;
                var scope = new List<string>();
                if (!string.IsNullOrEmpty(_matchingConfig.AccountGroupName)) scope.Add($"Group: {_matchingConfig.AccountGroupName}");
                else if (!string.IsNullOrEmpty(_matchingConfig.DefaultDescription)) scope.Add($"Default: {_matchingConfig.DefaultDescription}");
                if (_matchingConfig.DaysThreshold is not null) scope.Add($"Inactivity Window: {_matchingConfig.DaysThreshold} days");
                else if (_matchingConfig.DefaultDaysValue is not null) scope.Add($"Inactivity Window: {_matchingConfig.DefaultDaysValue} days");
                if (_matchingConfig.GrowthPercent is not null) scope.Add($"Growth: +{_matchingConfig.GrowthPercent}%");
                ConfiguredScopeText = string.Join(" · ", scope);
            }
        }
        catch (Exception ex) { ErrorMessage = $"Note on configurations: {ex.Message}"; }
    }

    /// <summary>Open the report-configuration source of truth — Settings → Report Configuration
    /// (server-owned). Toolbar "Configure this report".</summary>
    [RelayCommand]
    public void OpenConfiguration() => RequestOpenConfiguration?.Invoke();

    /// <summary>Reset the report to its default configuration scope.</summary>
    [RelayCommand]
    public async Task ResetScopeToDefaultAsync()
    {
        if (_matchingConfig is null) return;
        // Stop the intermediate selection changes (account/item group set back to default) from each firing a premature reload; LoadAsync below uses the configured scope.
        _suspendAutoReload = true;
        var cfgAcc = _matchingConfig.AccountGroupId ?? Guid.Empty;
        SelectedAccountGroup = AccountGroups.FirstOrDefault(g => g.Id == cfgAcc);
        var cfgItem = _matchingConfig.ItemGroupId ?? Guid.Empty;
        SelectedItemGroup = ItemGroups.FirstOrDefault(ig => ig.Id == cfgItem);
        // Uses the same fallback chain as the first load: configured value, then the configured
        // default, then 90.
        if (ShowDaysThreshold) DaysThresholdText = _matchingConfig.DaysThreshold?.ToString() ?? _matchingConfig.DefaultDaysValue?.ToString() ?? "90";
        IsScopeOverridden = false;
        _suspendAutoReload = false;
        await LoadAsync();
    }

    // ---------------------------------------------------- periods (cmp-date-range-guide.md)

    [RelayCommand] public void SetPeriodToday() { _suspendAutoReload = true; var d = DateTime.Today; FromDate = new(d); ToDate = new(d); _suspendAutoReload = false; _ = LoadAsync(); }
    [RelayCommand] public void SetPeriodThisMonth() { _suspendAutoReload = true; var today = DateTime.Today; FromDate = new(new DateTime(today.Year, today.Month, 1)); ToDate = new(today); _suspendAutoReload = false; _ = LoadAsync(); }
    /// <summary>
    /// q is the zero-based calendar quarter. For example, August gives q = 2 and a start of 1 July.
    /// </summary>
    [RelayCommand] public void SetPeriodThisQuarter() { _suspendAutoReload = true; var today = DateTime.Today; var q = (today.Month - 1) / 3; FromDate = new(new DateTime(today.Year, q * 3 + 1, 1)); ToDate = new(today); _suspendAutoReload = false; _ = LoadAsync(); }
    /// <summary>
    /// Sets dates only and neither suspends nor loads. Configure calls it before _ready opens, and
    /// ApplyThisFy wraps it.
    /// </summary>
    [RelayCommand] public void SetPeriodThisFy() { var today = DateTime.Today; FromDate = new(new DateTime(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1)); ToDate = new(today); }

    /// Re-applies "This Financial Year" — the one-click way back from any narrowing. Reloads like the other shortcuts.
    [RelayCommand]
    public void ApplyThisFy() { _suspendAutoReload = true; SetPeriodThisFy(); _suspendAutoReload = false; _ = LoadAsync(); }

    /// Last FULLY-completed MONTH before today.
    public static (DateTime From, DateTime To) LastCompletedMonth(DateTime today)
    {
        var firstOfThis = new DateTime(today.Year, today.Month, 1);
        var from = firstOfThis.AddMonths(-1);
        // For example, today 15-Mar-2025 gives 01-Feb-2025 to 28-Feb-2025, because February ends
        // the day before 1 March. Today 10-Jan gives December of the year before.
        return (from, from.AddMonths(1).AddDays(-1));
    }

    private static DateTime FyStart(DateTime d) => new(d.Month >= 4 ? d.Year : d.Year - 1, 4, 1);

    [RelayCommand]
    public void SetPeriodLastCompletedMonth()
    {
        _suspendAutoReload = true;
        var (from, to) = LastCompletedMonth(DateTime.Today);
        FromDate = new(from);
        ToDate = new(to);
        _suspendAutoReload = false;
        _ = LoadAsync();
    }

    [RelayCommand]
    public void SetPeriodFyToLastMonth()
    {
        _suspendAutoReload = true;
        var (_, to) = LastCompletedMonth(DateTime.Today);
        // Measured from the last completed month, so on 10-Apr-2025 this gives 01-Apr-2024 to
        // 31-Mar-2025, the whole closed year.
        FromDate = new(FyStart(to));
        ToDate = new(to);
        _suspendAutoReload = false;
        _ = LoadAsync();
    }

    [RelayCommand]
    public void SetPeriodFullFy()
    {
        _suspendAutoReload = true;
        var start = FyStart(DateTime.Today);
        FromDate = new(start);
        // One year after the FY start, minus a day: 01-Apr-2024 gives 31-Mar-2025, which may run
        // past today.
        ToDate = new(start.AddYears(1).AddDays(-1));
        _suspendAutoReload = false;
        _ = LoadAsync();
    }

    [RelayCommand] public void SetPeriodLastFy()
    {
        _suspendAutoReload = true;
        var today = DateTime.Today;
        // "Last FY" = the FY BEFORE the current one (1 April to 31 March) — NOT a rolling prior year.
        var cur = today.Month >= 4 ? today.Year : today.Year - 1;
        FromDate = new(new DateTime(cur - 1, 4, 1));
        ToDate = new(new DateTime(cur, 3, 31));
        _suspendAutoReload = false;
        _ = LoadAsync();
    }

    /// In-report days control: pressing a preset RE-QUERIES — a preset is a filter, not decoration.
    [RelayCommand]
    public void SetDaysPreset(string days) { _suspendAutoReload = true; DaysThresholdText = days; _suspendAutoReload = false; IsScopeOverridden = true; _ = LoadAsync(); }

    // ---------------------------------------------------- URL building

    /// Builds the GET for the report + its period params. The period parameters (from/to/as-of),
    /// the age-days threshold, the pickers and the filters ARE the report.
    private string BuildUrl(Guid companyId)
    {
        var def = Definition!;
        var q = new List<string>();
        if (def.CompanyAsQuery) q.Add($"companyId={companyId}");
        if (ShowPeriod && FromDate is not null) q.Add($"{def.FromParamName}={FromDate.Value:yyyy-MM-dd}");
        if (ShowPeriod && ToDate is not null) q.Add($"{def.ToParamName}={ToDate.Value:yyyy-MM-dd}");
        if (ShowAsOf && AsOfDate is not null) q.Add($"{def.AsOfParamName}={AsOfDate.Value:yyyy-MM-dd}");
        // A blank, non-numeric or non-positive threshold is left out of the query altogether.
        if (ShowDaysThreshold && int.TryParse(DaysThresholdText, out var days) && days > 0)
        {
            // Omit the server-side DEFAULT unless the scope is overridden, a value is
            // configured, or the user typed a different one.
            if (IsScopeOverridden || _matchingConfig?.DaysThreshold is not null ||
                _matchingConfig?.DefaultDaysValue is not null || DaysThresholdText != _defaultDaysText)
                q.Add($"daysThreshold={days}");
        }
        // Dealer QTY sales analysis: the growth percent from the configuration, else 15.
        if (Definition.Key == "dealer-qty-sales-analysis")
            q.Add("growthPercent=" + (_matchingConfig?.GrowthPercent ?? _matchingConfig?.DefaultGrowthPercent ?? 15m)
                .ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (!string.IsNullOrEmpty(def.ExtraQuery)) q.Add(def.ExtraQuery); // the report's fixed server-side filter (e.g. interest-analysis &chargeOnly=true)
        if (def.DynamicQuery is not null) q.Add(def.DynamicQuery()); // server-side filter from the user's OWN selection
        if (ShowRatePicker && SelectedRateChoice != AllRates && decimal.TryParse(SelectedRateChoice.TrimEnd('%'),
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var ratePct))
            q.Add($"ratePercent={ratePct.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        if (ShowGstinPicker && SelectedGstinChoice != AllGstins && !string.IsNullOrWhiteSpace(SelectedGstinChoice))
            q.Add("gstin=" + Uri.EscapeDataString(SelectedGstinChoice.Split(' ', 2)[0]));
        var path = def.Path;
        // Guid.Empty means "as configured" or "all" and becomes an empty string, never an all-zero
        // id.
        var accountGroupId = SelectedAccountGroup?.Id is { } ag && ag != Guid.Empty ? ag.ToString() : string.Empty;
        var itemGroupId = SelectedItemGroup?.Id.ToString() ?? string.Empty;
        if (ShowAccountGroupPicker)
        {
            // When the group is a path segment and nothing is chosen, the segment is left empty.
            // LoadAsync refuses that case before BuildUrl runs.
            if (path.Contains("{accountGroupId}")) path = path.Replace("{accountGroupId}", accountGroupId);
            else if (!string.IsNullOrEmpty(accountGroupId)) q.Add($"{def.PickerQueryName ?? "accountGroupId"}={accountGroupId}");
        }
        if (ShowItemGroupPicker)
        {
            if (path.Contains("{itemGroupId}")) path = path.Replace("{itemGroupId}", itemGroupId);
            else if (!string.IsNullOrEmpty(itemGroupId) && SelectedItemGroup?.Id != Guid.Empty) q.Add($"{def.ItemPickerQueryName}={itemGroupId}");
        }
        if (ShowLedgerPicker && SelectedLedger is { Id: { } lid } && lid != Guid.Empty) q.Add($"ledgerId={lid}");
        if (ShowCategoryPicker && SelectedStockCategory is { Id: { } cid } && cid != Guid.Empty) q.Add($"stockCategoryId={cid}");
        // Group-scoped reports use the group-company route. Company-as-query reports use the bare
        // API root, with companyId added to the query above.
        var scope = def.GroupScoped ? $"api/v1/group-companies/{companyId}/" : def.CompanyAsQuery ? "api/v1/" : $"api/v1/companies/{companyId}/";
        return scope + path + (q.Count > 0 ? "?" + string.Join("&", q) : string.Empty);
    }
    // ---------------------------------------------------- load

    /// <summary>Runs the report for the chosen scope and fills every returned table's grid. Reads the company from the client's
    /// active-company setting (fixed at login) and the period/threshold/pickers from the header controls.</summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        if (Definition is null) return;
        var companyId = _settings.Get<Guid?>("ActiveCompanyId");
        if (companyId is null || companyId == Guid.Empty) { ErrorMessage = "Select a company first (File > Switch Company)."; return; }
        // A required-period report must have both dates. An optional period simply leaves a
        // missing date out of the URL.
        if (Definition.Params == ReportParams.Period && (FromDate is null || ToDate is null)) { ErrorMessage = "Choose both From and To dates."; return; }
        if (ShowPeriod && FromDate is not null && ToDate is not null && FromDate > ToDate) { ErrorMessage = "From date is after To date."; return; }
        // A group report without a saved or chosen group would silently fall back on the server to
        // Sundry Debtors — require the selection instead of silently querying the wrong set.
        if (ShowAccountGroupPicker && (SelectedAccountGroup is null || SelectedAccountGroup.Id == Guid.Empty) && (Definition.Path.Contains("{accountGroupId}") || RequiresExplicitGroups)) { ErrorMessage = "Choose an account group first (or set one in Settings > Report Configuration)."; return; }
        // Item reports that need an explicit item group refuse a blank picker instead of silently running unscoped.
        if (ShowItemGroupPicker && RequiresExplicitGroups && (SelectedItemGroup is null || SelectedItemGroup.Id == Guid.Empty)) { ErrorMessage = "Choose an item group first (or set one in Settings > Report Configuration)."; return; }

        var load = ++_loadTicket;
        IsLoading = true;
        ErrorMessage = null;
        StatusMessage = "Loading...";
        try
        {
            // The setting can be null, so the last known name is kept.
            CompanyName = _settings.Get<string>("ActiveCompanyName") ?? CompanyName; // pick up a mid-session company switch
            PeriodText = ShowPeriod && FromDate is not null && ToDate is not null ? Iso(FromDate.Value) + " to " + Iso(ToDate.Value)
                     : ShowAsOf && AsOfDate is not null ? "As on " + Iso(AsOfDate.Value) : "As on " + Iso(DateTime.Today);
            var url = BuildUrl(companyId.Value);
            using var resp = await _client.HttpClient.GetAsync(url);
            var body = await resp.Content.ReadAsStringAsync();
            if (load != _loadTicket) return; // superseded by a newer load
            // A 204/blank body decodes to an empty report.
            if (resp.IsSuccessStatusCode && string.IsNullOrWhiteSpace(body)) body = "{}";
            if (!resp.IsSuccessStatusCode)
            {
                // A typed, user-facing failure for what the server said — never a stack trace, a SQL message, or a key. (VB-ARCH 1.9)
                ErrorMessage = resp.StatusCode switch
                {
                    System.Net.HttpStatusCode.Unauthorized => "Your sign-in has expired. Please sign in again (File > Log Off) and reopen the report.",
                    System.Net.HttpStatusCode.Forbidden => "Your role is not allowed to view this report. An owner can grant it under Users & Settings > Roles.",
                    System.Net.HttpStatusCode.NotFound => "This report is not available on the connected server version.",
                    _ => $"The server could not produce this report ({(int)resp.StatusCode}). {Truncate(ExtractDetail(body), 240)}"
                };
                StatusMessage = null;
                return;
            }

            using var doc = JsonDocument.Parse(body);
            var def = Definition;
            TabulatedReport tabulated;
            if (ReportLayouts.Has(def.Key))
            {
                // Layouted reports: fetch the auxiliary dictionaries the layout resolves
                // against (account groups, item groups, stock categories).
                var aux = new Dictionary<string, JsonDocument>();
                // A missing or failed dictionary yields a default JsonElement. The layout gets an
                // Undefined value rather than an exception.
                JsonElement Aux(string name) => aux.TryGetValue(name, out var auxDoc) ? auxDoc.RootElement : default;
                try
                {
                    foreach (var name in ReportLayouts.AuxFor(def.Key))
                    {
                        using var r = await _client.HttpClient.GetAsync($"api/v1/companies/{companyId}/{name}");
                        // A failed auxiliary fetch is skipped, not fatal; the layout runs without
                        // that dictionary.
                        if (r.IsSuccessStatusCode)
                            aux[name] = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
                    }
                    // Row-filtered report: re-serialize the kept rows into a
                    // short-lived document so the layout engine sees one filtered array.
                    using var filtered = def.RowFilter != null && doc.RootElement.ValueKind == JsonValueKind.Array
                        ? JsonDocument.Parse(JsonSerializer.Serialize(doc.RootElement.EnumerateArray().Where(def.RowFilter).ToList()))
                        : null;
                    var ctx = new LayoutContext
                    {
                        FromDate = FromDate is { } fd ? DateOnly.FromDateTime(fd.Date) : null,
                        ToDate = ToDate is { } td ? DateOnly.FromDateTime(td.Date) : null,
                        AsOfDate = AsOfDate is { } ad ? DateOnly.FromDateTime(ad.Date) : null,
                        AccountGroups = Aux("account-groups"),
                        ItemGroups = Aux("item-groups"),
                        StockCategories = Aux("stock-categories")
                    };
                    tabulated = ReportLayouts.Build(def.Key, filtered?.RootElement ?? doc.RootElement, ctx);
                }
                finally
                {
                    // The parsed dictionaries own pooled buffers, so they are released even when
                    // Build throws.
                    foreach (var auxDoc in aux.Values) auxDoc.Dispose();
                }
            }
            else
            {
                tabulated = ReportTabulator.Tabulate(doc.RootElement, Title, Definition.RowFilter);
                var shown = tabulated.Tables.AsEnumerable();
                if (!string.IsNullOrEmpty(Definition.OnlyTable))
                    shown = shown.Where(t => t.Title.Contains(Definition.OnlyTable, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(Definition.GroupByColumn))
                    shown = shown.Select(t => ReportTabulator.GroupBy(t, Definition.GroupByColumn!)); // ledger→item regrouping (double-click → that item)
                var tables = shown.ToList();
                if (Definition.RowFilter != null || !string.IsNullOrEmpty(Definition.OnlyTable) || !string.IsNullOrEmpty(Definition.GroupByColumn))
                    tabulated.Summary.Clear();
                // A row filter, table pick or regrouping changes the kept rows, so the
                // original's grand totals — which no longer match them — come off (ageing E3).
                tabulated.Tables.Clear();
                tabulated.Tables.AddRange(tables);
            }
            if (load != _loadTicket) return; // superseded by a newer load
            Banner = tabulated.Banner;
            if (IsMarginReport) _ = ShowMarginBannerAsync(companyId.Value, tabulated.Banner);   // margin report (margin-report-confidence-spec.md §2.2)
            Summary.Clear();
            foreach (var s in tabulated.Summary) Summary.Add(s);
            HasSummary = Summary.Count > 0;
            var previous = SelectedTable?.Title;
            // Saved before Tables.Clear, because clearing can change SelectedTable and its handler
            // wipes the toggles and resets IsDetailed.
            var keepToggles = _toggled.ToList();    // detailed/condensed survives the refresh
            var keepDetailed = IsDetailed;
            Tables.Clear();
            foreach (var t in tabulated.Tables) Tables.Add(t);
            HasMultipleTables = Tables.Count > 1;
            _toggled.Clear();   // a kept toggle is keyed by row identity
            // First the table with the same title, if it still has rows, then the first non-empty
            // table, then any table.
            SelectedTable = Tables.FirstOrDefault(t => t.Title == previous && t.Rows.Count > 0) ?? Tables.FirstOrDefault(t => t.Rows.Count > 0) ?? Tables.FirstOrDefault();
            if (previous != null && SelectedTable?.Title == previous) // a present-but-EMPTY previous table is not a real selection → don't keep empty toggles/flag over the new data
            {
                // Restored only when the same table is kept, so a refresh of the same report
                // doesn't reopen closed groups.
                IsDetailed = keepDetailed;
                _toggled.Clear();
                foreach (var k in keepToggles) _toggled.Add(k);
            }
            else LastOpenedRow = -1;    // table changed: last-opened was a row index into a row set that no longer exists
            FilterTableRows();          // detailed/condensed + search applied to the display
            IsEmpty = Tables.All(t => t.Rows.Count == 0);
            // Counts entry rows only; group, total and header rows are left out.
            var entries = Tables.Sum(t => Enumerable.Range(0, t.Rows.Count).Count(i => t.InfoAt(i).Kind == ReportRowKind.Entry));
            StatusMessage = $"{entries} entries · generated {DateTime.Now:HH:mm:ss}";
            TablesReloaded?.Invoke();
        }
        catch (Exception ex) { if (load == _loadTicket) { ErrorMessage = $"Could not load the report: {ex.Message}"; StatusMessage = null; } }
        finally { if (load == _loadTicket) IsLoading = false; }
    }

    // ---------------------------------------------------- per-page display
    // Each page carries its own detailed/condensed state (the
    // detailed/condensed switch resizes the PAGE, not one grid).

    /// Open/closed for one page's row — the toggled set is INVERTED from
    /// the current page style (Detailed opens everything; otherwise the
    /// table's own StartCondensed decides, record 1027).
    private bool PageOpen(ReportTable table, string key)
    {
        var inverted = _pageToggled.Contains(table.Title + "|" + key);
        // Without a page-wide choice the table's StartCondensed sets the base state, and a toggled
        // key opens the opposite way. For example, on a condensed table an untoggled group is
        // closed and a toggled one is open.
        return !(_pageDetailed ?? !table.StartCondensed) ? inverted : !inverted;
    }

    /// Display slice for ONE page under the page's own toggles + search
    /// (group, total and header rows are a structural shell, not searched).
    public List<ReportGridRow> PageRows(ReportTable table)
    {
        var q = TableSearchText?.Trim() ?? "";
        var open = new Dictionary<string, bool>();
        var rows = new List<ReportGridRow>();
        for (var i = 0; i < table.Rows.Count; i++)
        {
            var info = table.InfoAt(i);
            var cells = table.Rows[i];
            if (info.Key is { } k)
            {
                // Relies on a parent group row coming before its children. A child whose parent
                // has not been seen is treated as closed.
                var parent = info.ParentKey == null || (open.TryGetValue(info.ParentKey, out var po) && po);
                open[k] = parent && PageOpen(table, k);
            }
            if (q.Length > 0)
            {
                // While searching, group, total and header rows always stay as the frame. Nesting
                // is ignored, so a match inside a closed group still shows.
                if (info.Kind is not (ReportRowKind.Group or ReportRowKind.Total or ReportRowKind.Header) &&
                    !cells.Any(c => c != null && c.Contains(q, StringComparison.OrdinalIgnoreCase))) continue;
                rows.Add(new ReportGridRow(cells, info, i, info.Key == null || PageOpen(table, info.Key)));
            }
            else if (info.ParentKey == null || (open.TryGetValue(info.ParentKey, out var ancestorPo) && ancestorPo))
                rows.Add(new ReportGridRow(cells, info, i, info.Key == null || PageOpen(table, info.Key)));
        }
        return rows;
    }

    /// Double-click on ANY page's row: a row with an expand marker
    /// toggles ITS subtree (record 1027: sub-group defect). Everything
    /// else switches to that table and runs its row-drill flow
    /// (ledger→ledger's Statement of Account, stock→stock's Item Query).
    public void OnPageRowDoubleClicked(ReportTable table, ReportGridRow row)
    {
        if (row.CanExpand)
        {
            // Flip this subtree only — the page style stays.
            var k = table.Title + "|" + row.Info.Key;
            // Remove fails when the key is absent, so this one line inverts membership either way.
            if (!_pageToggled.Remove(k)) _pageToggled.Add(k);
            TablesReloaded?.Invoke();
            return;
        }
        if (!ReferenceEquals(SelectedTable, table)) SelectedTable = table;
        OnRowDoubleClicked(row);
    }

    /// Detailed ⇄ Condensed: re-tabulate in place by inverting the expanded state.
    [RelayCommand]
    public void ToggleDetailed()
    {
        IsDetailed = !IsDetailed;
        _toggled.Clear();   // detailed/condensed replaces per-row overrides
        // A page-wide choice replaces each table's own StartCondensed default from here until
        // Configure resets it.
        _pageDetailed = IsDetailed; _pageToggled.Clear();
        FilterTableRows();
        if (IsSinglePage) TablesReloaded?.Invoke();
    }

    /// Whether a group row is currently expanded, given detailed/condensed
    /// and any transient single-group toggle.
    private bool IsOpen(string key) => IsDetailed ? !_toggled.Contains(key) : _toggled.Contains(key);

    /// Rebuilds <see cref="DisplayedRows"/> from <see cref="SelectedTable"/> under the current
    /// detailed/condensed state (transient row toggles) and live search, walking parent links: without a search an entry
    /// shows only if every ancestor group is expanded; with a search every matching row shows, plus the total and header rows.
    private void FilterTableRows()
    {
        DisplayedRows.Clear();
        var table = SelectedTable;
        if (table is null) return;
        var q = TableSearchText?.Trim() ?? "";
        var searching = q.Length > 0;
        var open = new Dictionary<string, bool>();
        for (int i = 0; i < table.Rows.Count; i++)
        {
            var cells = table.Rows[i];
            var info = table.InfoAt(i);
            if (info.Key is { } k)
            {
                var parent = info.ParentKey == null || (open.TryGetValue(info.ParentKey, out var po) && po);
                open[k] = parent && IsOpen(k);
            }
            if (searching)
            {
                // Unlike PageRows, group rows are searched here too; only total and header rows
                // are always kept.
                if (info.Kind is not (ReportRowKind.Total or ReportRowKind.Header))
                    if (!cells.Any(c => c != null && c.Contains(q, StringComparison.OrdinalIgnoreCase))) continue;
                DisplayedRows.Add(new ReportGridRow(cells, info, i, info.Key == null || IsOpen(info.Key)));
            }
            else if (info.ParentKey == null || (open.TryGetValue(info.ParentKey, out var po2) && po2))
                DisplayedRows.Add(new ReportGridRow(cells, info, i, info.Key == null || IsOpen(info.Key)));
        }
        // Left out when nothing matched, so an empty grid stays truly empty.
        AddSpacer(table);   // scroll-past region below the data
    }

    /// A blank row under the real rows, NOT a row in the table's data (sort/find/export stay clean).
    private void AddSpacer(ReportTable table)
    {
        if (DisplayedRows.Count > 0) DisplayedRows.Add(ReportGridRow.Spacer(table.Columns.Count));
    }

    /// Single arrow, both directions (a9d5f86e): collapse/expand the row
    /// in place. Expand = open a collapsed group; collapse first closes a
    /// group row that is currently expanded, then moves to the displayed
    /// parent. Returns the displayed row to move to, or null when there is
    /// nowhere to go.
    public ReportGridRow? SetGroupOpen(ReportGridRow row, bool open)
    {
        if (row is null || row.IsSpacer) return null;
        if (row.CanExpand && row.IsExpanded != open)
        {
            var index = row.SourceIndex;
            ToggleGroup(row);   // inverts the open state
            // Rows are looked up again by source index because FilterTableRows rebuilt
            // DisplayedRows and the old row object is gone.
            return DisplayedRows.FirstOrDefault(r => r.SourceIndex == index);
        }
        if (!open && row.Info.ParentKey is { } parent)
            return DisplayedRows.LastOrDefault(r => r.Info.Key == parent && r.SourceIndex < row.SourceIndex);
        return null;
    }

    /// Double-click on a row that CAN expand = expand/collapse its group.
    public void ToggleGroup(ReportGridRow row)
    {
        if (row.Info.Key is not { } k) return;
        if (!_toggled.Remove(k)) _toggled.Add(k);   // invert this row only
        FilterTableRows();
    }

    /// Double-click a ROW → the NEXT report or document behind it: a linked
    /// report, the voucher, the ledger's statement, the stock item, or a
    /// voucher/ledger found from the row's cells (record 1028).
    public async void OnRowDoubleClicked(ReportGridRow gridRow)
    {
        // async void: exceptions here are not caught by the caller, so each server call below
        // catches its own.
        if (gridRow is null || SelectedTable is null || gridRow.IsSpacer) return;   // the scroll-past spacer is not a row — don't drill
        // Read the row through the GRID's row identity (record 1027).
        var cells = gridRow.Cells;
        var sourceIndex = gridRow.SourceIndex;
        var meta =
            sourceIndex >= 0 && sourceIndex < SelectedTable.RowMetadata.Count
                ? SelectedTable.RowMetadata[sourceIndex]
                : null;
        var reportKey = meta?.ReportKey;
        // A linked report in the row metadata wins over every other drill, but only when a host
        // listens for sub-reports.
        if (!string.IsNullOrEmpty(reportKey) && RequestOpenSubReport != null)
        {
            var definition = ReportCatalog.All.FirstOrDefault(d => string.Equals(d.Key, reportKey, StringComparison.OrdinalIgnoreCase));
            if (definition is not null)
            {
                var from = meta?.PeriodFrom is { } periodFrom ? new DateTimeOffset(periodFrom.ToDateTime(TimeOnly.MinValue)) : (DateTimeOffset?)null;
                var to = meta?.PeriodTo is { } periodTo ? new DateTimeOffset(periodTo.ToDateTime(TimeOnly.MinValue)) : (DateTimeOffset?)null;
                LastOpenedRow = sourceIndex;
                RequestOpenSubReport(definition, from, to);
                return;
            }
        }
        // A group row with nothing to drill into expands/collapses; totals and headers open nothing.
        if (gridRow.CanExpand && meta?.LedgerId is null && meta?.StockItemId is null && meta?.VoucherId is null) { ToggleGroup(gridRow); return; }
        if (gridRow.IsTotal || gridRow.Info.Kind == ReportRowKind.Header) return;
        LastOpenedRow = sourceIndex;                            // Show/Hide Selected Bill highlights this row in the destination grid
        if (TryOpenDrillThrough(meta)) return;
        if (meta?.VoucherId is { } voucherId) { RequestOpenVoucher?.Invoke(voucherId); return; }
        // A row with its own dates, such as a monthly row, opens the ledger over those dates, not
        // the report's period.
        if (meta?.LedgerId is { } ledgerId && (meta.PeriodFrom is not null || meta.PeriodTo is not null))
        {
            RequestOpenLedgerStatement?.Invoke(ledgerId, meta.LedgerName, meta.PeriodFrom, meta.PeriodTo);
            return;
        }
        if (meta?.LedgerId is { } lid) // the row's own ledger, over the report's period
        { var p = DrillPeriod(); RequestOpenLedgerStatement?.Invoke(lid, meta.LedgerName, p.From, p.To); return; }
        if (meta?.StockItemId is { } sid) { RequestOpenStockQuery?.Invoke(sid); return; } // an item row → stock Query
        if (SelectedTable.IsLayout) return;                     // layouted reports own their drill-down families
        // Voucher-number drill: the row carries a voucher NUMBER only — look it up and open
        // the voucher when the number matches exactly.
        if (!string.IsNullOrWhiteSpace(meta?.VoucherNumber) && _settings.Get<Guid?>("ActiveCompanyId") is { } vncid && vncid != Guid.Empty)
        {
            try
            {
                var hits = await _client.Vouchers.GetVouchersAsync(vncid, null, null, null, page: 1, pageSize: 5, searchTerm: meta.VoucherNumber.Trim());
                // The search is loose, so only an exact, case-insensitive number match opens.
                // Anything else falls through to the ledger name.
                if (hits.Items.FirstOrDefault(v => v.VoucherNumber.Equals(meta.VoucherNumber.Trim(), StringComparison.OrdinalIgnoreCase)) is { } hit)
                { RequestOpenVoucher?.Invoke(hit.Id); return; }
            }
            catch { /* unmatched number — fall through to ledger/show-bills */ }
        }
        if (!string.IsNullOrWhiteSpace(meta?.LedgerName))
        {
            var ledgerP = DrillPeriod();
            RequestOpenLedgerStatement?.Invoke(null, meta.LedgerName, ledgerP.From, ledgerP.To);
            return;
        }
        var voucherNoIdx = SelectedTable.Columns.FindIndex(IsVoucherNumberColumn);
        // The last fallbacks guess from column names when the row carries no metadata.
        if (voucherNoIdx >= 0 && !string.IsNullOrWhiteSpace(cells[voucherNoIdx]) && _settings.Get<Guid?>("ActiveCompanyId") is { } cid && cid != Guid.Empty)
        {
            try
            {
                var cleanNo = cells[voucherNoIdx].Trim();
                var hits = await _client.Vouchers.GetVouchersAsync(cid, null, null, null, page: 1, pageSize: 5, searchTerm: cleanNo);
                // Prefer an EXACT number match — a loose search can return several vouchers whose number CONTAINS what was clicked ("12" matches "123").
                // Only open unambiguously; otherwise fall through to the ledger column.
                if (hits.Items.FirstOrDefault(v => v.VoucherNumber.Equals(cleanNo, StringComparison.OrdinalIgnoreCase)) is { } hit)
                { RequestOpenVoucher?.Invoke(hit.Id); return; }
            }
            catch { /* unmatched number — fall through to the ledger column */ }
        }
        var ledgerIdx = SelectedTable.Columns.FindIndex(c => c.Key.Contains("ledger", StringComparison.OrdinalIgnoreCase) || c.Header.Contains("Ledger", StringComparison.OrdinalIgnoreCase) || c.Header.Contains("Party", StringComparison.OrdinalIgnoreCase) || c.Header.Contains("Customer", StringComparison.OrdinalIgnoreCase) || c.Header.Contains("Supplier", StringComparison.OrdinalIgnoreCase));
        if (ledgerIdx >= 0 && !string.IsNullOrWhiteSpace(cells[ledgerIdx]))
        { var kp = DrillPeriod(); RequestOpenLedgerStatement?.Invoke(null, cells[ledgerIdx], kp.From, kp.To); return; }
    }

    /// Explain where a margin number came from (margin-report-confidence-spec.md §3.3) — the sales,
    /// the purchases and the cost making up the margin. The Ctrl+I path; the
    /// cost methods and production-cost setting are only switchable in Company Settings.
    public bool IsMarginReport => Definition != null && MarginReports.Contains(Definition.Key);

    private async Task ShowMarginBannerAsync(Guid companyId, string reportBanner)
    {
        try
        {
            var m = await MarginCostingApi.GetAsync(_client.HttpClient, companyId);
            var hint = Definition?.Key.Equals("group-profitability", StringComparison.OrdinalIgnoreCase) == true
                ? "Open Gross Profit (Item Wise) and press Ctrl+I on an item to see where its margin comes from."
                : "Select an item and press Ctrl+I to see each sale, the purchase / manufacturing journal its cost came from, and every method side by side.";
            var how = $"Margin = sales value - cost of goods sold. Cost method: {m.MethodName}; manufactured items: {m.ProductionCostName.ToLowerInvariant()} " +
                      $"(change it in Company Settings > Stock Valuation). {hint}";
            Banner = string.IsNullOrWhiteSpace(reportBanner) ? how : reportBanner + "\n" + how;
        }
        catch { /* keep the banner's own warnings — the settings names are context, not the data */ }
    }

    public void ExplainMargin(ReportGridRow gridRow)
    {
        if (!IsMarginReport || gridRow is null || SelectedTable is null) return;
        var sourceIndex = gridRow.SourceIndex;
        var meta = sourceIndex >= 0 && sourceIndex < SelectedTable.RowMetadata.Count ? SelectedTable.RowMetadata[sourceIndex] : null;
        if (meta?.StockItemId is not { } stockItemId) { StatusMessage = "Select an item row, then press Ctrl+I to see where its margin comes from."; return; }
        var companyId = _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;
        if (companyId == Guid.Empty) return;
        var today = DateOnly.FromDateTime(DateTime.Today);
        var to = ToDate is { } todate ? DateOnly.FromDateTime(todate.Date) : today;
        // Without dates the explanation covers from the first of the To month through the To date.
        var from = FromDate is { } fromDate ? DateOnly.FromDateTime(fromDate.Date) : new DateOnly(to.Year, to.Month, 1);
        MarginExplainWindow.ShowAsync(_client.HttpClient, companyId, stockItemId, meta.StockItemName, from, to);
    }

    /// Opens another report (a drill-through) over the given period.
    public event Action<ReportDefinition, DateTimeOffset?, DateTimeOffset?>? RequestOpenSubReport;

    private bool TryOpenDrillThrough(ReportRowMetadata? meta)
    {
        if (meta is null || Definition is null || RequestOpenSubReport is null) return false;
        var from = FromDate;
        var to = ToDate;
        // A report without a period drills over this month to date.
        if (!ShowPeriod)
        {
            var today = DateTime.Today;
            from = new DateTimeOffset(new DateTime(today.Year, today.Month, 1));
            to = new DateTimeOffset(today);
        }
        // Item sales reports: clicking an ITEM row drills through to that item's sales vouchers.
        if (ItemSalesReports.Contains(Definition.Key) && meta.StockItemId is { } itemId)
        {
            RequestOpenSubReport(new ReportDefinition("stock-item-vouchers", $"Item Vouchers — {meta.StockItemName}", "Business Monitor", "Every sales voucher of this item in the period, with its gross profit", $"reports/stock-item-vouchers/{itemId}", ReportParams.Period, null), from, to);
            return true;
        }
        // Key Material Supplier: the SUPPLIER is the drill hub and its ITEM ROWS carry the next level —
        // clicking a material opens exactly that material's purchases from that supplier, in the period.
        // LedgerId lands on the SUPPLIER only, so without this case the generic entry-row fallbacks below would open every voucher that supplier raised.
        if (Definition.Key.Equals("key-material-supplier", StringComparison.OrdinalIgnoreCase) && meta.StockItemId is { } materialId && meta.LedgerId is { } supplierId)
        {
            RequestOpenSubReport(new ReportDefinition("key-material-supplier-vouchers", $"{meta.StockItemName} — {meta.LedgerName}", "Business Monitor", "Every purchase of this material from this supplier in the period", $"reports/key-material-supplier/{materialId}/vouchers/{supplierId}", ReportParams.Period, null), from, to);
            return true;
        }
        // Cash flow / Funds flow: clicking a row drills THROUGH to the summary of the
        // same period — the row's own From/To (merchant-cash-flow-guide.md).
        if (meta.PeriodFrom is { } pf && meta.PeriodTo is { } pt)
        {
            var isCash = Definition.Key.Equals("cash-flow", StringComparison.OrdinalIgnoreCase);
            if (isCash || Definition.Key.Equals("funds-flow", StringComparison.OrdinalIgnoreCase))
            {
                var which = isCash ? "Cash Flow Summary" : "Funds Flow Summary";
                // For example, PeriodFrom 01-Jul-2024 gives "Jul 2024", using the workstation
                // culture.
                var stamp = string.IsNullOrWhiteSpace(meta.PeriodLabel) ? pf.ToString("MMM yyyy") : meta.PeriodLabel;   // rows without a PeriodLabel are titled by their first month
                RequestOpenSubReport(new ReportDefinition(isCash ? "cash-flow-summary" : "funds-flow-summary", $"{which} — {stamp}",
                    "Financial", isCash ? "Which account groups the money came from and went to" : "Sources and applications of funds",
                    isCash ? "reports/cash-flow-summary" : "reports/funds-flow-summary", ReportParams.Period, null),
                    new DateTimeOffset(pf.ToDateTime(TimeOnly.MinValue)), new DateTimeOffset(pt.ToDateTime(TimeOnly.MinValue)));
                return true;
            }
        }
        if (Definition.Key.Equals("reward-points", StringComparison.OrdinalIgnoreCase) && meta.LedgerId is { } rewardLedgerId)
        {
            RequestOpenSubReport(new ReportDefinition("reward-points-vouchers", $"Reward Points — {meta.LedgerName}", "Business Monitor", "Points earned, reversed, redeemed and adjusted for this customer", $"reports/reward-points/{rewardLedgerId}/vouchers", ReportParams.Period, null), from, to);
            return true;
        }
        return false;
    }

    // ---------------------------------------------------- helpers

    private static string ExtractDetail(string body)
    {
        // Shows the problem-details "detail" or "title" when the body is JSON. Otherwise, or when
        // parsing fails, the raw body is shown and later truncated.
        try { using var d = JsonDocument.Parse(body); if (d.RootElement.TryGetProperty("detail", out var detail)) return detail.GetString() ?? body; if (d.RootElement.TryGetProperty("title", out var title)) return title.GetString() ?? body; } catch { }
        return body;
    }
    // ---------------------------------------------------- export

    private static string SheetName(string s)
    {
        // These are the characters Excel forbids in sheet names.
        var clean = new string(s.Where(c => c is not ('*' or '/' or ':' or '?' or '[' or ']' or '\\')).ToArray()).Trim();
        // Excel sheet names are capped at 31 characters. An empty result becomes "Report".
        return clean.Length == 0 ? "Report" : clean.Length <= 31 ? clean : clean[..31].TrimEnd();
    }

    private static string Truncate(string s, int n) => s.Length <= n ? s : s[..n] + "...";

    private string ExportFolder()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElraTro Exports");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// The selected table's rows for export: every row, nested rows indented; a quick search
    /// keeps only the matching entry rows.
    private List<string[]> ExportRows()
    {
        var table = SelectedTable!;
        var q = TableSearchText?.Trim() ?? "";
        var rows = new List<string[]>();
        for (var i = 0; i < table.Rows.Count; i++)
        {
            var cells = table.Rows[i];
            var info = table.InfoAt(i);
            // Unlike the grid, export keeps every row whatever the expand state. Only entry rows
            // are dropped when a search is active.
            if (q.Length > 0 && info.Kind == ReportRowKind.Entry &&
                !cells.Any(c => c != null && c.Contains(q, StringComparison.OrdinalIgnoreCase))) continue;
            var c = (string[])cells.Clone();
            // Cells are cloned so the indent never changes the source table. For example, level 2
            // adds four spaces.
            if (c.Length > 0 && info.Level > 0) c[0] = new string(' ', info.Level * 2) + c[0];   // indent nested rows (matches the on-screen layout)
            rows.Add(c);
        }
        return rows;
    }

    private static string[] ExportHeaders(ReportTable t) =>
        [.. t.Columns.Select(c => string.IsNullOrEmpty(c.Band) ? c.Header : c.Band + " " + c.Header)];

    /// The CURRENT page as one sheet/page: tables stack vertically, each after a separator row,
    /// its title and its column strip; one column count = max across them; rows follow the
    /// page's own toggles and search.
    private (string[] Headers, List<string[]> Rows) ExportPage()
    {
        var tables = Tables.Where(t => t.Rows.Count > 0).ToList();
        // Every row is padded to the widest table. Array.Resize fills with nulls, which are
        // replaced only in the headers.
        int width = tables.Count == 0 ? 1 : tables.Max(t => t.Columns.Count);
        static string[] Wide(IEnumerable<string> cells, int width) { var a = cells.ToArray(); Array.Resize(ref a, width); return a; }
        var rows = new List<string[]>();
        var headers = Wide(["Particulars"], width).Select(h => h ?? string.Empty).ToArray();
        for (int i = 0; i < tables.Count; i++)
        {
            var t = tables[i];
            // The first table's columns become the sheet header, and later tables carry their own
            // strips inline.
            if (i == 0) headers = Wide(ExportHeaders(t), width).Select(h => h ?? string.Empty).ToArray();
            else
            {
                rows.Add(Wide([], width));                // separator row
                rows.Add(Wide([t.Title.ToUpperInvariant()], width)); // table title
                rows.Add(Wide(ExportHeaders(t), width));  // each stacked grid's column strip (record 1031)
            }
            foreach (var r in PageRows(t)) // the per-page toggles/filter
            {
                var cells = (string[])r.Cells.Clone();
                if (cells.Length > 0 && r.Info.Level > 0) cells[0] = new string(' ', r.Info.Level * 2) + cells[0];
                rows.Add(Wide(cells, width));
            }
        }
        return (headers, rows);
    }

    [RelayCommand]
    public async Task ExportCsvAsync()
    {
        if (IsSinglePage)
        {
            var (headers, rows) = ExportPage();
            if (rows.Count == 0) { StatusMessage = "Nothing to export."; return; }
            var csv = _export.GenerateCsv(headers, rows, r => r.Cast<object>().ToArray());
            var pageFile = Path.Combine(ExportFolder(), $"{Safe(Title)}_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
            await _export.SaveToFileAsync(pageFile, csv);
            Exported(pageFile);
            return;
        }
        var t = SelectedTable;
        if (t is null || t.Rows.Count == 0) { StatusMessage = "Nothing to export."; return; }
        var tableHeaders = ExportHeaders(t);
        var content = _export.GenerateCsv(tableHeaders, ExportRows(), r => r.Cast<object>().ToArray());
        var file = Path.Combine(ExportFolder(), $"{Safe(Title)}_{Safe(t.Title)}_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
        await _export.SaveToFileAsync(file, content);
        Exported(file);
    }

    [RelayCommand]
    public async Task ExportExcelAsync()
    {
        if (IsSinglePage)
        {
            // The page as ONE sheet: all tables stacked with their
            // headers — never "first table only", which would export
            // half the document.
            var (headers, rows) = ExportPage();
            if (rows.Count == 0) { StatusMessage = "Nothing to export."; return; }
            var xml = _export.GenerateXmlSpreadsheet(Title, SheetName(Title), headers, rows, r => r.Cast<object>().ToArray(), PeriodText, CompanyName);
            var pageFile = Path.Combine(ExportFolder(), $"{Safe(Title)}_{DateTime.Now:yyyyMMdd_HHmmss}.xls");
            await _export.SaveToFileAsync(pageFile, xml);
            Exported(pageFile);
            return;
        }
        var t = SelectedTable;
        if (t is null || t.Rows.Count == 0) { StatusMessage = "Nothing to export."; return; }
        var name = HasMultipleTables ? Title + " — " + t.Title : Title;
        var xml2 = _export.GenerateXmlSpreadsheet(name, SheetName(t.Title), ExportHeaders(t), ExportRows(), r => r.Cast<object>().ToArray(), PeriodText, CompanyName);
        // The file name leaves out the table title, unlike CSV, so two tables exported in the same
        // second share a name.
        var file2 = Path.Combine(ExportFolder(), $"{Safe(Title)}_{DateTime.Now:yyyyMMdd_HHmmss}.xls");
        await _export.SaveToFileAsync(file2, xml2);
        Exported(file2);
    }

    private void Exported(string file) { StatusMessage = "Exported to " + file; ReportFiles.Open(file); }

    private static string Safe(string s) => new(s.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

    /// Print preview: the exporter's own HTML build, saved into the export folder and
    /// opened in the default browser for the browser's print dialog.
    [RelayCommand]
    public async Task PrintAsync()
    {
        var t = SelectedTable;
        if (t is null || t.Rows.Count == 0) { StatusMessage = "Nothing to print."; return; }
        try
        {
            var meta = Summary.Select(x => (x.Label, x.Value)).ToList();
            string html;
            if (IsSinglePage)
            {
                var (headers, rows) = ExportPage();
                html = _export.GenerateHtml(Title, CompanyName, PeriodText, headers, rows, r => r.Cast<object>().ToArray(), meta);
            }
            else
            {
                html = _export.GenerateHtml(HasMultipleTables ? Title + " — " + t.Title : Title, CompanyName, PeriodText, ExportHeaders(t), ExportRows(), r => r.Cast<object>().ToArray(), meta);
            }
            var file = Path.Combine(ExportFolder(), $"{Safe(Title)}_{DateTime.Now:yyyyMMdd_HHmmss}.html");
            await _export.SaveToFileAsync(file, html);
            StatusMessage = "Print view saved to " + file;
            // Opening is best-effort. The file is already saved and its path is shown.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true }); } catch { /* saved in the export folder */ }
        }
        catch (Exception ex) { ErrorMessage = "Not printed: " + ex.Message; }
    }

    [RelayCommand]
    public void Close() => RequestClose?.Invoke();
    // ---------------------------------------------------- Movement Analysis

    [RelayCommand]
    public async Task OpenMovementAnalysisAsync()
    {
        if (!ShowAnalysisButton) return;
        if (FromDate is not { } from || ToDate is not { } to)
        { 
            ErrorMessage = "Choose the From and To dates."; 
            return; 
        }
        
        if (Definition?.AccountAnalysis ?? false)
        {
            var ledgerId = ShowLedgerPicker && SelectedLedger?.Id is { } selLed && selLed != Guid.Empty ? selLed : (Guid?)null;
            var groupId = SelectedAccountGroup?.Id is { } selG && selG != Guid.Empty ? selG : (Guid?)null;
            if (ledgerId == null && groupId == null)
            { ErrorMessage = "Pick a ledger or an account group to analyse, then press Analysis (F6)."; return; }
            ErrorMessage = null;
            // A ledger takes precedence; the group is passed only when no ledger is picked.
            await AccountMovementAnalysisWindow.ShowAsync(new AccountMovementAnalysisViewModel(_client, _settings), from, to, ledgerId: ledgerId, accountGroupId: ledgerId is null ? groupId : null);
            return;
        }

        var vm = new MovementAnalysisViewModel(_client, _settings);
        var itemGroupId = SelectedItemGroup?.Id is { } selIG && selIG != Guid.Empty ? selIG : (Guid?)null;
        var categoryId = ShowCategoryPicker && SelectedStockCategory?.Id is { } selC && selC != Guid.Empty ? selC : (Guid?)null;
        await MovementAnalysisWindow.ShowAsync(vm, from, to, stockItemId: null, stockGroupId: itemGroupId,
            openItem: id => RequestOpenStockQuery?.Invoke(id),
            stockCategoryId: categoryId);
    }

    /// <summary>F6 analysis, Alt+F1 detailed/condensed, F5 refresh, Esc closes the report.</summary>
    public bool HandleKey(Avalonia.Input.Key key, Avalonia.Input.KeyModifiers modifiers, bool inTextInput)
    {
        if (key == Avalonia.Input.Key.F6 && modifiers == Avalonia.Input.KeyModifiers.None && ShowAnalysisButton)
        {
            // Fire-and-forget, so the key is handled without waiting for the window to load.
            OpenMovementAnalysisAsync();
            return true;
        }
        // Only tables with expandable groups respond to Alt+F1.
        if (key == Avalonia.Input.Key.F1 && modifiers.HasFlag(Avalonia.Input.KeyModifiers.Alt) && HasTree)
        { ToggleDetailed(); return true; }
        if (key == Avalonia.Input.Key.F5 && modifiers == Avalonia.Input.KeyModifiers.None)
        { LoadAsync(); return true; }
        if (key == Avalonia.Input.Key.Escape) { Close(); return true; }
        return false;
    }
}
