/*
 * Drives a performance and target dashboard window. Each filter property (stock group, as-on date
 * or from/to range) calls Reload, which runs LoadAsync to build a query string, fetch one
 * dashboard DTO and pass it to Render. Render turns the DTO into formatted strings and row
 * collections, adds a computed Total row to each non-empty table and rebuilds the GP/NP and
 * expense cards. The _suspend flag lets InitializeAsync and the preset commands change several
 * filters and then load once, and _loadVersion makes older responses lose to newer ones. The last
 * DTO is kept in _data and reused to cancel expense edits, save expenses, export, print and open
 * target setup.
 */
using System.Net.Http;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Reports;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.AddOns.Targets.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The Performance &amp; Target Report, backed by GET api/v1/targets/dashboard.
/// The dashboard owns its own filters — a stock item group and a from/to (or
/// as-on) period — and refetches whenever one changes.
/// </summary>
public partial class TargetDashboardViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly IReportExportService _export;
    /// <summary>
    /// Last response that was rendered. It stays null until the first load finishes, and the
    /// commands that need it return early while it is null.
    /// </summary>
    private TargetPerformanceDashboardDto? _data;
    /// <summary>
    /// LoadAsync increments this each time its input checks pass. A response or error is applied
    /// only if no newer load has started since.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// While true, Reload does nothing, so a batch of filter changes can be made and then loaded
    /// once.
    /// </summary>
    private bool _suspend;
    /// <summary>
    /// Planned amounts from the last Render, used by the *Shown properties when the matching actual
    /// is null. They are plain fields, so Render raises the Shown notifications itself.
    /// </summary>
    private decimal _plannedLabour;
    private decimal _plannedElectricity;
    private decimal _plannedOther;
    private decimal _plannedGroup;
    private HttpClient Http => _client.HttpClient;
    /// <summary>
    /// Falls back to Guid.Empty when no active company is stored, and LoadAsync refuses to load in
    /// that case.
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;

    /// <summary>Raised when the window should close.</summary>
    public event Action? RequestClose;
    /// <summary>Asks the owner to open Target Setup for the given year and month.</summary>
    public event Action<int, int>? RequestOpenTargetSetup;

    /// <summary>
    /// Only stores the services and builds twelve month chips. No data loads until InitializeAsync
    /// runs.
    /// </summary>
    public TargetDashboardViewModel(IElraTroClient client, ISettingsStore settings, IReportExportService export)
    {
        _client = client;
        _settings = settings;
        _export = export;

        // Month chips for the current financial year, April to March.
        var today = DateTime.Today;
        // The financial year starts in April, so from January to March the chips belong to the
        // year that began in the previous calendar year.
        var fyCalStart = today.Month >= 4 ? today.Year : today.Year - 1;
        foreach (var (label, month, year) in new[]
        {
            ("Apr", 4, fyCalStart), ("May", 5, fyCalStart), ("Jun", 6, fyCalStart),
            ("Jul", 7, fyCalStart), ("Aug", 8, fyCalStart), ("Sep", 9, fyCalStart),
            ("Oct", 10, fyCalStart), ("Nov", 11, fyCalStart), ("Dec", 12, fyCalStart),
            ("Jan", 1, fyCalStart + 1), ("Feb", 2, fyCalStart + 1), ("Mar", 3, fyCalStart + 1),
        })
            Months.Add(new MonthChip(label, year, month));
    }

    /// <summary>
    /// Actual expenses are saved per year and month, so editing is offered only when the loaded
    /// period lies within one calendar month.
    /// </summary>
    public bool CanEditExpenses => !PeriodSpansMonths;
    public bool HasGpCheck => !string.IsNullOrEmpty(GpCheck);
    public bool HasMcNote => !string.IsNullOrEmpty(McNote);

    /// <summary>
    /// Each of these shows the actual value when one exists and otherwise the planned amount with "
    /// (planned)" appended, both formatted without decimals.
    /// </summary>
    public string LabourShown => Shown(ActualLabour, _plannedLabour);
    public string ElectricityShown => Shown(ActualElectricity, _plannedElectricity);
    public string OtherShown => Shown(ActualOther, _plannedOther);
    public string GroupShown => Shown(ActualGroup, _plannedGroup);

    private static string Shown(decimal? actual, decimal planned)
        => actual.HasValue ? Rs(actual.Value, 0) : Rs(planned, 0) + " (planned)";

    [ObservableProperty] private string _title = "Performance & Target Report";

    public ObservableCollection<PickerItem> StockGroups { get; } = [];
    public ObservableCollection<MonthChip> Months { get; } = [];
    public ObservableCollection<DashSummaryRow> SummaryRows { get; } = [];
    public ObservableCollection<DashSalesRow> SalesRows { get; } = [];
    public ObservableCollection<DashProductionRow> ProductionRows { get; } = [];
    public ObservableCollection<DashYearRow> YearRows { get; } = [];

    /// <summary>
    /// Render adds a Total row whenever there is at least one data row, so the count is either 0 or
    /// at least 2, and a count of 1 or less means no data.
    /// </summary>
    public bool HasNoSales => SalesRows.Count <= 1;
    public bool HasNoProduction => ProductionRows.Count <= 1;

    /// <summary>
    /// Inverse view of IsDateRange for a second option. The setter writes only when it would
    /// actually flip IsDateRange, so it raises no extra reload.
    /// </summary>
    public bool IsAsOn
    {
        get => !IsDateRange;
        set { if (value == IsDateRange) IsDateRange = !value; }
    }

    // ---- filters -------------------------------------------------------------
    [ObservableProperty] private bool _isDateRange;
    /// <summary>
    /// Switching mode always reloads, because the query sends either the as-on date or the from/to
    /// pair.
    /// </summary>
    partial void OnIsDateRangeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsAsOn));
        Reload();
    }

    [ObservableProperty] private DateTimeOffset? _asOnDate = DateTimeOffset.Now.Date;
    /// <summary>
    /// Each date reloads only when it is the one the current mode sends, so editing a hidden date
    /// does not refetch.
    /// </summary>
    partial void OnAsOnDateChanged(DateTimeOffset? value) { if (!IsDateRange) Reload(); }

    /// <summary>
    /// Defaults to the first of the current month, so range mode starts as month-to-date.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? _fromDate = new DateTimeOffset(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
    partial void OnFromDateChanged(DateTimeOffset? value) { if (IsDateRange) Reload(); }

    [ObservableProperty] private DateTimeOffset? _toDate = DateTimeOffset.Now.Date;
    partial void OnToDateChanged(DateTimeOffset? value) { if (IsDateRange) Reload(); }

    [ObservableProperty] private PickerItem? _selectedStockGroup;
    /// <summary>
    /// Any group change reloads, whatever the date mode.
    /// </summary>
    partial void OnSelectedStockGroupChanged(PickerItem? value) => Reload();

    // ---- display -------------------------------------------------------------
    [ObservableProperty] private string _dayChip = string.Empty;
    [ObservableProperty] private string _summaryHeader = "PERFORMANCE SUMMARY";
    [ObservableProperty] private string _yearHeader = "FULL YEAR FINANCIAL ANALYSIS";
    [ObservableProperty] private string? _warning;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _statusMessage;

    [ObservableProperty] private string _estimatedTargetPl = "₹0";
    [ObservableProperty] private string _expPlAsPerSaleEom = "₹0";
    [ObservableProperty] private string _targetPlTillMonth = "₹0";
    [ObservableProperty] private string _expPlTillMonth = "₹0";

    [ObservableProperty] private string _projectedGp = "₹0.00";
    [ObservableProperty] private string _projectedGpColor = "#1D4ED8";
    [ObservableProperty] private string _targetGp = string.Empty;
    [ObservableProperty] private string _actualGp = string.Empty;
    [ObservableProperty] private string _projectedNp = "₹0.00";
    [ObservableProperty] private string _projectedNpColor = "#15803D";
    [ObservableProperty] private string _projectedNpBg = "#F0FDF4";
    [ObservableProperty] private string _targetNp = string.Empty;
    [ObservableProperty] private string _totalOverheads = string.Empty;
    [ObservableProperty] private string _expectedLabour = string.Empty;
    [ObservableProperty] private string _expectedElectricity = string.Empty;
    [ObservableProperty] private string _expectedOther = string.Empty;
    [ObservableProperty] private string _expectedGroup = string.Empty;

    [ObservableProperty] private decimal? _actualLabour;
    partial void OnActualLabourChanged(decimal? value) => OnPropertyChanged(nameof(LabourShown));

    [ObservableProperty] private decimal? _actualElectricity;
    partial void OnActualElectricityChanged(decimal? value) => OnPropertyChanged(nameof(ElectricityShown));

    [ObservableProperty] private decimal? _actualOther;
    partial void OnActualOtherChanged(decimal? value) => OnPropertyChanged(nameof(OtherShown));

    [ObservableProperty] private decimal? _actualGroup;
    partial void OnActualGroupChanged(decimal? value) => OnPropertyChanged(nameof(GroupShown));

    [ObservableProperty] private bool _isEditingExpenses;

    [ObservableProperty] private string _gpCheck = string.Empty;
    partial void OnGpCheckChanged(string value) => OnPropertyChanged(nameof(HasGpCheck));

    [ObservableProperty] private string _mcNote = string.Empty;
    partial void OnMcNoteChanged(string value) => OnPropertyChanged(nameof(HasMcNote));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditExpenses))]
    private bool _periodSpansMonths;

    /// <summary>
    /// Discards the returned task. LoadAsync catches its own errors and reports them through
    /// ErrorMessage.
    /// </summary>
    private void Reload() { if (!_suspend) _ = LoadAsync(); }

    /// <summary>Sets the title, loads the company's stock item groups for the
    /// filter as "Parent ❯ Child" paths behind an "All" first entry, then loads
    /// the dashboard.</summary>
    public async Task InitializeAsync()
    {
        // Loading is suspended so that setting SelectedStockGroup below does not start a load
        // before the list is filled. The single LoadAsync after the finally block does the load
        // instead.
        _suspend = true;
        try
        {
            var companyName = _settings.Get<string>("ActiveCompanyName");
            Title = (string.IsNullOrWhiteSpace(companyName) ? "Business" : companyName)
                    + " — Performance & Target Report";

            StockGroups.Clear();
            // Guid.Empty marks the "All" entry, and LoadAsync leaves out stockGroupId for it.
            StockGroups.Add(new PickerItem(Guid.Empty, "All Stock Groups (Targeted Only)"));
            try
            {
                var groups = (await _client.Inventory.GetItemGroupsAsync(CompanyId)).ToList();
                // ToDictionary throws on duplicate ids, and the surrounding catch then leaves only
                // the "All" entry.
                var byId = groups.ToDictionary(g => g.Id);
                // Walks from the group up through ParentGroupId and inserts each name at the
                // front, so the root comes first: a group "Child" whose parent is "Parent" yields
                // "Parent ❯ Child". A missing parent ends the walk, and the counter caps it at 20
                // names so a parent loop cannot run forever.
                string PathOf(Guid id)
                {
                    var names = new List<string>();
                    var guard = 0;
                    for (var g = byId.GetValueOrDefault(id); g is not null && guard++ < 20;
                         g = g.ParentGroupId is { } pid ? byId.GetValueOrDefault(pid) : null)
                        names.Insert(0, g.Name);
                    return string.Join(" ❯ ", names);
                }
                // Sorted by the full path, ignoring case, so children sort under their parent's
                // name.
                foreach (var g in groups.Select(g => new PickerItem(g.Id, PathOf(g.Id)))
                             .OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase))
                    StockGroups.Add(g);
            }
            catch { /* fall back to "All" only */ }
            // Selected while loading is still suspended, so this change does not start its own
            // reload.
            SelectedStockGroup = StockGroups[0];
        }
        finally { _suspend = false; }
        await LoadAsync();
    }

    // ---- Quick date ranges ---------------------------------------------------
    [RelayCommand]
    private void PresetToday()
    {
        // AsOnDate is set while suspended. If the view was in range mode, flipping IsDateRange to
        // false raises the one reload, and the early return avoids a second.
        _suspend = true;
        AsOnDate = DateTimeOffset.Now.Date;
        _suspend = false;
        if (IsDateRange) { IsDateRange = false; return; }
        Reload();
    }
    [RelayCommand] private void PresetMonthTillDate()
        => SetRange(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today);
    [RelayCommand] private void PresetLastMonth()
    {
        // The day before the first of this month is the last day of last month, whatever that
        // month's length.
        var lastMonthEnd = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddDays(-1);
        SetRange(new DateTime(lastMonthEnd.Year, lastMonthEnd.Month, 1), lastMonthEnd);
    }
    [RelayCommand] private void PresetFullFy()
    {
        // Uses the same April-to-March rule as the month chips.
        var start = DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1;
        SetRange(new DateTime(start, 4, 1), new DateTime(start + 1, 3, 31));
    }
    [RelayCommand] private void PickMonth(MonthChip? m)
    {
        if (m is null) return;
        var first = new DateTime(m.Year, m.Month, 1);
        // The first day plus one month minus one day gives the month's last day, such as the 29th
        // for February in a leap year.
        SetRange(first, first.AddMonths(1).AddDays(-1));
    }
    /// <summary>
    /// All three filters change while suspended, so only the final Reload fetches. Without the
    /// suspension each assignment could start its own request.
    /// </summary>
    private void SetRange(DateTime from, DateTime to)
    {
        _suspend = true;
        FromDate = new DateTimeOffset(from);
        ToDate = new DateTimeOffset(to);
        IsDateRange = true;
        _suspend = false;
        Reload();
    }

    // ---- data ----------------------------------------------------------------
    [RelayCommand]
    public async Task LoadAsync()
    {
        // These checks return before the version is bumped, so an earlier load still in flight
        // keeps its version and may still apply its result.
        if (CompanyId == Guid.Empty) { ErrorMessage = "Select a company first."; return; }
        if (IsDateRange && (FromDate is null || ToDate is null)) { ErrorMessage = "Choose both From and To dates."; return; }
        if (IsDateRange && FromDate > ToDate) { ErrorMessage = "From date is after To date."; return; }

        // This call keeps its own number and compares it after the await, so a slower earlier
        // request cannot overwrite a later one's results. With loads 1 and 2 in flight, a late
        // reply to load 1 is dropped, and IsLoading stays true until load 2 ends.
        var version = ++_loadVersion;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Parameters are joined with "&". Dates go out as yyyy-MM-dd, and an unset as-on date
            // falls back to now.
            var query = new System.Collections.Generic.List<string> { $"companyId={CompanyId}" };
            if (IsDateRange)
            {
                query.Add($"fromDate={FromDate:yyyy-MM-dd}");
                query.Add($"toDate={ToDate:yyyy-MM-dd}");
            }
            else query.Add($"asOnDate={(AsOnDate ?? DateTimeOffset.Now):yyyy-MM-dd}");
            // Only a real group is sent; the "All" entry with Guid.Empty leaves the filter out.
            if (SelectedStockGroup is { Id: var gid } && gid != Guid.Empty)
                query.Add($"stockGroupId={gid}");

            var dto = await ErpApi.GetAsync<TargetPerformanceDashboardDto>(
                Http, "api/v1/targets/dashboard?" + string.Join("&", query));
            if (version != _loadVersion) return;
            _data = dto;
            Render(dto);
            StatusMessage = $"Updated {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex) { if (version == _loadVersion) ErrorMessage = ErpApi.Friendly(ex); }
        finally { if (version == _loadVersion) IsLoading = false; }
    }

    /// <summary>
    /// Both formatters use the same pattern with Fmt.India. A dec of 0 gives no decimals, and any
    /// other value gives two.
    /// </summary>
    private static string Qty(decimal v, int dec = 0) => v.ToString(dec == 0 ? "#,##,##0" : "#,##,##0.00", Fmt.India);
    private static string Rs(decimal v, int dec = 2) => "₹" + v.ToString(dec == 0 ? "#,##,##0" : "#,##,##0.00", Fmt.India);

    /// <summary>
    /// Rebuilds every displayed value from one response. CancelExpenses also calls it to undo
    /// edits.
    /// </summary>
    private void Render(TargetPerformanceDashboardDto d)
    {
        var s = d.Summary;

        // ---- hero chips -------------------------------------------------------
        foreach (var m in Months)
        {
            // A chip is active only when the current range is exactly one whole calendar month:
            // both ends fall in the chip's month, the range starts on day 1 and it ends on that
            // month's last day.
            var active = IsDateRange
                && FromDate is { } fd && ToDate is { } td
                && fd.Year == m.Year && fd.Month == m.Month
                && td.Year == m.Year && td.Month == m.Month
                && fd.Day == 1 && td.Date == new DateTime(m.Year, m.Month, 1).AddMonths(1).AddDays(-1);
            m.IsActive = active;
        }
        DayChip = $"Day {d.DaysElapsed} of {d.TotalDaysInMonth} ({d.RemainingDays} Days Left)";

        SummaryHeader = $"PERFORMANCE SUMMARY AS ON {d.AsOnDate:dd-MMM-yyyy}".ToUpperInvariant();
        var coName = _settings.Get<string>("ActiveCompanyName");
        // The year suffix is the next year modulo 100, zero-padded to two digits.
        YearHeader = $"{(string.IsNullOrWhiteSpace(coName) ? "BUSINESS" : coName.ToUpperInvariant())} TARGET & PERFORMANCE - FULL YEAR FINANCIAL ANALYSIS ({d.Year}-{(d.Year + 1) % 100:00})";

        // ---- summary rows -----------------------------------------------------
        SummaryRows.Clear();
        SummaryRows.Add(new DashSummaryRow("Sales Qty Wise", Qty(s.MonthlyTargetQty), Qty(s.TargetQtyTillDate), Qty(s.AchievedQtyTillDate), Qty(s.ExpectedMonthEndQty), s.QtyPerformanceRatioPercent, "#0284C7"));
        SummaryRows.Add(new DashSummaryRow("Sales Value Wise", Rs(s.MonthlyTargetValue), Rs(s.TargetValueTillDate), Rs(s.AchievedValueTillDate), Rs(s.ExpectedMonthEndValue), s.ValuePerformanceRatioPercent, "#15803D"));
        EstimatedTargetPl = Rs(s.EstimatedTargetPl, 0);
        ExpPlAsPerSaleEom = Rs(s.ExpPlAsPerSaleAvgEom, 0);
        // Falls back to the yearly P&L target when the till-this-month figure is zero.
        TargetPlTillMonth = Rs(s.TargetPlTillThisMonth != 0 ? s.TargetPlTillThisMonth : s.YearlyPlTarget, 0);
        ExpPlTillMonth = Rs(s.ExpPlTillThisMonth, 0);

        // The inventory-off message takes priority over the missing-item-data message. When
        // neither flag applies, no warning is shown.
        Warning = d.LedgerBaseOnlyActive
            ? "Your Tally sync is set to Ledger-Base Only (no inventory): stock item lines are not imported, so quantity, rate, sale and production figures below correctly show as zero until inventory export is turned back on."
            : !d.HasItemLevelVoucherData
                ? "No item-wise voucher data was found for these periods, so the quantity, rate, sale and production figures below show as zero."
                : null;

        // ---- sales rows -------------------------------------------------------
        SalesRows.Clear();
        // The last argument marks rows that have sales and whose cost basis is not "Target".
        // McNote below checks these flags.
        foreach (var r in d.SalesAnalysis)
            SalesRows.Add(new DashSalesRow(r.ItemCategoryName, r.MonthTargetQty, r.LastYearQty, r.LastMonthQty,
                r.ReqSaleAvgPerDay, r.SaleQtyTillDate, r.AvgRate, r.SaleValueWithoutTax,
                r.ExpectedQtyPerMonth, r.PresentSaleQtyAvg, r.ReqDailyQtySalePerDay, r.PerformancePercent, false,
                r.CostValue, r.MaterialCostRate, r.GpValue, r.GpPercent,
                r.SaleQtyTillDate != 0 && !string.Equals(r.CostBasis, "Target", StringComparison.OrdinalIgnoreCase)));
        // Both notes are cleared before they are recomputed, so a load with no sales rows leaves
        // them empty and hidden.
        GpCheck = string.Empty;
        McNote = string.Empty;
        if (d.SalesAnalysis.Count > 0)
        {
            var rows = d.SalesAnalysis;
            var tMonthTarget = rows.Sum(r => r.MonthTargetQty);
            var tSaleQty = rows.Sum(r => r.SaleQtyTillDate);
            var tSaleValue = rows.Sum(r => r.SaleValueWithoutTax);
            var tExpQty = rows.Sum(r => r.ExpectedQtyPerMonth);
            var tCost = rows.Sum(r => r.CostValue);
            var tGp = rows.Sum(r => r.GpValue);
            // GP percent is total GP over total sale value, so 2,500 over 10,000 gives 25.00. A
            // zero sale value gives 0 instead of a division by zero.
            var tGpPct = tSaleValue != 0 ? decimal.Round(tGp / tSaleValue * 100, 2, MidpointRounding.AwayFromZero) : 0m;
            // Quantities and values are summed, but the rate and percentages are recomputed from
            // the totals. Average rate is value over quantity, performance is expected quantity
            // over target rounded to a whole percent (450 of 600 gives 75), and MC rate is 0.
            SalesRows.Add(new DashSalesRow(
                "Total",
                tMonthTarget,
                rows.Sum(r => r.LastYearQty),
                rows.Sum(r => r.LastMonthQty),
                rows.Sum(r => r.ReqSaleAvgPerDay),
                tSaleQty,
                tSaleQty > 0 ? decimal.Round(tSaleValue / tSaleQty, 2, MidpointRounding.AwayFromZero) : 0m,
                tSaleValue,
                tExpQty,
                rows.Sum(r => r.PresentSaleQtyAvg),
                rows.Sum(r => r.ReqDailyQtySalePerDay),
                tMonthTarget > 0 ? decimal.Round(tExpQty / tMonthTarget * 100, MidpointRounding.AwayFromZero) : 0m,
                true,
                tCost,
                0m,
                tGp,
                tGpPct,
                false));

            // Cross-checks the total row's GP (MC) against the actual and
            // projected gross profit shown in the GP / NP section below.
            var actualGpNow = d.GpNpAnalysis.ActualGrossProfitTillDate;
            var projected = d.GpNpAnalysis.ProjectedMonthEndGrossProfit;
            // Scales GP so far to the whole month: 3,000 after 10 of 30 days gives 9,000. With no
            // days elapsed it stays 0.
            var perDayProxy = d.DaysElapsed > 0
                ? decimal.Round(tGp / d.DaysElapsed * d.TotalDaysInMonth, 2, MidpointRounding.AwayFromZero)
                : 0m;
            // Each comparison allows a difference of up to 0.02 before the text reports a mismatch
            // and asks for a refresh.
            GpCheck =
                $"GP (MC) check: Sale Value {Rs(tSaleValue)} - Material Cost {Rs(tCost)} = GP (MC) {Rs(tGp)} ({tGpPct:0.00}%)"
                + (Math.Abs(tGp - actualGpNow) <= 0.02m ? ", equal to the Actual GP (MC) Till Date below." : $" - differs from the Actual GP (MC) Till Date below ({Rs(actualGpNow)}); please refresh.")
                + $" Projected month-end = {Rs(tGp)} ÷ {d.DaysElapsed} days × {d.TotalDaysInMonth} days = {Rs(perDayProxy)}"
                + (Math.Abs(perDayProxy - projected) <= 0.02m ? ", the same as the Projected Month-End Gross Profit shown below." : $" - differs from the Projected Month-End Gross Profit card ({Rs(projected)}); please refresh.");

            if (SalesRows.Any(r => r.CostFromMaster))
                McNote = "* Material cost marked * uses the item master rate because no Avg Cost Rate is fed in Target Setup for it.";
        }
        // Uses the period the server returned, not the filter fields. Through
        // NotifyPropertyChangedFor it also refreshes CanEditExpenses.
        PeriodSpansMonths = d.FromDate.Year != d.ToDate.Year || d.FromDate.Month != d.ToDate.Month;

        // ---- production rows --------------------------------------------------
        ProductionRows.Clear();
        foreach (var r in d.ProductionAnalysis)
            ProductionRows.Add(new DashProductionRow(r.ItemCategoryName, r.MonthTargetQty, r.LastYearQty, r.LastMonthQty,
                r.ReqPerDayProduction, r.ProductionTillDate, r.FinishedStockQty, r.FinishedStockValue,
                r.ExpectedProdForMonth, r.PresentDailyAvg, r.ReqAvgForTarget, r.PerformancePercent, false));
        if (d.ProductionAnalysis.Count > 0)
        {
            var rows = d.ProductionAnalysis;
            var t = rows.Sum(r => r.MonthTargetQty);
            var tExp = rows.Sum(r => r.ExpectedProdForMonth);
            // Totals follow the sales pattern: quantities and values are summed, and performance
            // is expected production over target, rounded to a whole percent, or 0 when the target
            // is not positive.
            ProductionRows.Add(new DashProductionRow(
                "Total", t,
                rows.Sum(r => r.LastYearQty),
                rows.Sum(r => r.LastMonthQty),
                rows.Sum(r => r.ReqPerDayProduction),
                rows.Sum(r => r.ProductionTillDate),
                rows.Sum(r => r.FinishedStockQty),
                rows.Sum(r => r.FinishedStockValue),
                tExp,
                rows.Sum(r => r.PresentDailyAvg),
                rows.Sum(r => r.ReqAvgForTarget),
                t > 0 ? decimal.Round(tExp / t * 100, MidpointRounding.AwayFromZero) : 0m,
                true));
        }

        // Shows "-" for a zero value and formats any other value, so empty months in the year
        // table show a dash.
        string Z(decimal v, Func<decimal, string> fn) => v == 0 ? "-" : fn(v);
        // These depend on collection counts, and the counts raise no change notification for them.
        OnPropertyChanged(nameof(HasNoSales));
        OnPropertyChanged(nameof(HasNoProduction));

        // ---- GP / NP ----------------------------------------------------------
        var gp = d.GpNpAnalysis;
        ProjectedGp = Rs(gp.ProjectedMonthEndGrossProfit);
        // The colour follows the sign of the projected figure, and zero counts as non-negative.
        ProjectedGpColor = gp.ProjectedMonthEndGrossProfit >= 0 ? "#1D4ED8" : "#B91C1C";
        TargetGp = "Target Budgeted GP: " + Rs(gp.TargetGrossProfit);
        ActualGp = "Actual GP Till Date: " + Rs(gp.ActualGrossProfitTillDate);
        ProjectedNp = Rs(gp.ProjectedMonthEndNetProfit);
        ProjectedNpColor = gp.ProjectedMonthEndNetProfit >= 0 ? "#15803D" : "#B91C1C";
        ProjectedNpBg = gp.ProjectedMonthEndNetProfit >= 0 ? "#F0FDF4" : "#FEF2F2";
        TargetNp = "Target Budgeted NP: " + Rs(gp.ExpectedNetProfit);
        // Shows actual expenses till date when they are non-zero; otherwise the expected total
        // stands in.
        TotalOverheads = "Total Monthly Overheads: " + Rs(
            gp.TotalActualExpensesTillDate != 0 ? gp.TotalActualExpensesTillDate : gp.TotalExpectedExpenses);
        ExpectedLabour = "Planned " + Rs(gp.ExpectedLabourCost, 0);
        ExpectedElectricity = "Planned " + Rs(gp.ExpectedElectricityCost, 0);
        ExpectedOther = "Planned " + Rs(gp.ExpectedOtherExpenses, 0);
        ExpectedGroup = "Planned " + Rs(gp.ExpectedGroupExpenses, 0);
        // Stored before the actuals are assigned, so the notifications raised by the actual
        // setters read the new planned figures. The explicit notifications below cover actuals
        // whose value did not change.
        _plannedLabour = gp.ExpectedLabourCost;
        _plannedElectricity = gp.ExpectedElectricityCost;
        _plannedOther = gp.ExpectedOtherExpenses;
        _plannedGroup = gp.ExpectedGroupExpenses;
        ActualLabour = gp.ActualLabourCost;
        ActualElectricity = gp.ActualElectricityCost;
        ActualOther = gp.ActualOtherExpenses;
        ActualGroup = gp.ActualGroupExpenses;
        // Rendering always leaves edit mode, and CancelExpenses relies on this to discard typed
        // values.
        IsEditingExpenses = false;
        OnPropertyChanged(nameof(LabourShown));
        OnPropertyChanged(nameof(ElectricityShown));
        OnPropertyChanged(nameof(OtherShown));
        OnPropertyChanged(nameof(GroupShown));

        // ---- year trend -------------------------------------------------------
        YearRows.Clear();
        foreach (var r in d.YearlyAnalysis)
            YearRows.Add(new DashYearRow(r.MonthLabel + (r.Month == d.Month && r.Year == d.Year ? " (Current)" : string.Empty),
                Z(r.LastYearQty, v => Qty(v)), Z(r.TargetQty, v => Qty(v)), Z(r.TargetValue, v => Rs(v, 0)),
                Z(r.AchievedSalesQty, v => Qty(v)), Z(r.AchievedValue, v => Rs(v, 0)),
                r.QtyPercent, r.ValuePercent, Z(r.ProductionQty, v => Qty(v)), Z(r.UtilityBill, v => Rs(v)),
                Z(r.ElectCostPerUnit, v => Rs(v)), r.Month == d.Month && r.Year == d.Year, false));

        // Year totals recompute percentages as summed achieved over summed target, to two
        // decimals, and 0 when the target total is zero.
        if (d.YearlyAnalysis.Count > 0)
        {
            var rows = d.YearlyAnalysis;
            decimal Sum(Func<YearlyTrendAnalysisRowDto, decimal> f) => rows.Sum(f);
            var tq = Sum(r => r.TargetQty);
            var tv = Sum(r => r.TargetValue);
            var pq = Sum(r => r.ProductionQty);
            var tu = Sum(r => r.UtilityBill);
            YearRows.Add(new DashYearRow(
                "Total",
                Qty(Sum(r => r.LastYearQty)),
                Qty(tq),
                Rs(tv, 0),
                Qty(Sum(r => r.AchievedSalesQty)),
                Rs(Sum(r => r.AchievedValue), 0),
                tq == 0 ? 0m : decimal.Round(Sum(r => r.AchievedSalesQty) / tq * 100, 2, MidpointRounding.AwayFromZero),
                tv == 0 ? 0m : decimal.Round(Sum(r => r.AchievedValue) / tv * 100, 2, MidpointRounding.AwayFromZero),
                Qty(pq),
                Rs(tu, 2),
                // With no production the per-unit cost has no meaning, so it
                // shows "-" rather than "₹0.00".
                pq == 0 ? "-" : Rs(decimal.Round(tu / pq, 2, MidpointRounding.AwayFromZero), 2),
                false, true));
        }
    }

    [RelayCommand]
    private void EditExpenses()
    {
        // Applies the same single-month rule as CanEditExpenses. Here it is reported through
        // StatusMessage, while saving reports it as an error.
        if (PeriodSpansMonths)
        {
            StatusMessage = "Pick a single month to edit its actual expenses.";
            return;
        }
        IsEditingExpenses = true;
    }

    [RelayCommand]
    private void CancelExpenses()
    {
        // Re-rendering the cached response restores the server's actuals and clears
        // IsEditingExpenses without making a request.
        if (_data is not null) Render(_data);
    }

    [RelayCommand]
    private async Task SaveExpensesAsync()
    {
        if (_data is null) return;
        if (PeriodSpansMonths)
        {
            ErrorMessage = "Pick a single month to edit its actual expenses.";
            return;
        }
        // Lifted comparisons on nullable decimals are false for null, so empty fields pass this
        // check and are sent as null.
        if (ActualLabour < 0 || ActualElectricity < 0 || ActualOther < 0 || ActualGroup < 0)
        {
            ErrorMessage = "Actual expenses cannot be negative.";
            return;
        }
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Year and month come from the loaded response, not from the filters, so the save
            // targets the month on screen.
            await ErpApi.PutAsync(Http, "api/v1/targets/actual-expenses", new
            {
                companyId = CompanyId,
                year = _data.Year,
                month = _data.Month,
                actualLabourCost = ActualLabour,
                actualElectricityCost = ActualElectricity,
                actualOtherExpenses = ActualOther,
                actualGroupExpenses = ActualGroup,
            });
            StatusMessage = "Actual monthly expenses saved.";
            IsEditingExpenses = false;
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
        // Reloads whether or not the save succeeded, so the cards show the server's current
        // figures.
        await LoadAsync();
    }

    /// <summary>
    /// Column titles for CSV and print. Their order must match SalesCells one for one.
    /// </summary>
    private static readonly string[] SalesHeaders =
    [
        "Category", "Target Qty", "Last Year Qty", "Last Month Qty", "Req Avg/Day",
        "Sale Qty Till Date", "Avg Rate", "Sale Value", "Material Cost (MC)", "MC Rate",
        "GP (MC) Value", "GP (MC) %",
        "Exp Qty Month", "Present Daily Avg", "Req Daily Sale", "Performance %"
    ];

    /// <summary>
    /// Cell values in SalesHeaders order. The Total row gets null for MC Rate instead of its
    /// placeholder 0.
    /// </summary>
    private static object?[] SalesCells(DashSalesRow r) =>
    [
        r.Category, r.TargetQty, r.LyQty, r.LmQty, r.ReqAvgPerDay,
        r.SaleQtyTillDate, r.AvgRate, r.SaleValue, r.MaterialCost, r.IsTotal ? null : r.McRate,
        r.GpValue, r.GpPercentText,
        r.ExpectedQty, r.PresentAvg, r.ReqDaily, r.PerfText
    ];

    /// <summary>
    /// Exports and print views are written to the user's desktop folder.
    /// </summary>
    private string Folder => Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

    [RelayCommand]
    private async Task ExportCsvAsync()
    {
        if (_data is null) return;
        // The as-on date and the current time in the name keep repeated exports from overwriting
        // each other, unless two land in the same second.
        var file = Path.Combine(Folder, $"Performance_Analysis_{_data.AsOnDate:yyyyMMdd}_{DateTime.Now:HHmmss}.csv");
        // Only the sales table is exported, using the rows currently displayed, Total row
        // included.
        var csv = _export.GenerateCsv(SalesHeaders, SalesRows, SalesCells);
        await File.WriteAllTextAsync(file, csv);
        StatusMessage = "Exported to " + file;
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        if (_data is null) return;
        var s = _data.Summary;
        // Label and value pairs printed with the table. The money values are the strings Render
        // already formatted.
        var p = new List<(string Label, string Value)>
        {
            ("Sales Qty Performance", PerfTone.Text(s.QtyPerformanceRatioPercent)),
            ("Sales Value Performance", PerfTone.Text(s.ValuePerformanceRatioPercent)),
            ("Estimated Target P&L", EstimatedTargetPl),
            ("Exp P&L as per Sale EOM", ExpPlAsPerSaleEom),
            ("Projected Month-End GP", ProjectedGp),
            ("Projected Month-End NP", ProjectedNp),
            ("Days", DayChip),
        };
        // The period line follows the current filter mode, not the period in the response.
        var html = _export.GenerateHtml(
            "Performance & Target Report — Quantity Sales Analysis",
            _settings.Get<string>("ActiveCompanyName") ?? string.Empty,
            IsDateRange ? $"{FromDate:dd-MMM-yyyy} to {ToDate:dd-MMM-yyyy}" : $"As on {AsOnDate:dd-MMM-yyyy}",
            SalesHeaders, SalesRows, SalesCells, p);
        var file = Path.Combine(Folder, $"Performance_Report_{DateTime.Now:yyyyMMdd_HHmmss}.html");
        await File.WriteAllTextAsync(file, html);
        // A failure to open the preview is ignored. The HTML file is already saved and its path is
        // still reported.
        try { PrintPreviewService.ShowFile("Performance & Target Report", file); } catch { }
        StatusMessage = "Print view saved to " + file;
    }

    /// <summary>
    /// Without loaded data, the current year and month are passed instead.
    /// </summary>
    [RelayCommand]
    private void OpenTargetSetup()
        => RequestOpenTargetSetup?.Invoke(_data?.Year ?? DateTime.Today.Year, _data?.Month ?? DateTime.Today.Month);

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();
}
