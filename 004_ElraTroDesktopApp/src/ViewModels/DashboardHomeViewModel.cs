using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Pos.Dtos;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The home screen, shown after login.
///
/// It puts the business on the screen without anyone having to ask for it:
///   • this period against the one before it — day, week, month, year — with
///     sales, purchase and gross profit;
///   • where the money sits — cash, bank, receivables, payables, stock value
///     and working capital;
///   • the monthly sales and purchase trend, and the top customers, products,
///     receivables, payables and suppliers;
///   • today's counter from the day-close summary, and the recent vouchers.
///
/// Users without the business-dashboard report see the compact daily picture
/// instead, when they have access to it, or a note that nothing is shown.
/// </summary>
public partial class DashboardHomeViewModel : ViewModelBase
{
    /// <summary>
    /// The report-access key the business-wide figures sit behind.
    /// </summary>
    public const string BusinessDashboardKey = "business-dashboard";

    /// <summary>
    /// The plot height of the trend chart's tallest bar.
    /// </summary>
    private const double PlotHeight = 150;

    /// <summary>
    /// Indian rupee formatting — lakh and crore groupings (en-IN).
    /// </summary>
    private static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");

    private readonly ISettingsStore _settings = null!;
    private readonly IElraTroClient? _client;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _hasTransactions;
    [ObservableProperty] private string? _loadWarning;

    [ObservableProperty] private string _companyName = string.Empty;
    [ObservableProperty] private string _financialYear = string.Empty;
    [ObservableProperty] private string _userName = string.Empty;
    [ObservableProperty] private string _greeting = "Welcome";
    [ObservableProperty] private string _todayText = DateTime.Now.ToString("dddd, d MMMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>Today's counter sales — from the day-close summary.</summary>
    [ObservableProperty] private string _todaySales = "—";
    [ObservableProperty] private string _todayBills = "—";
    [ObservableProperty] private string _averageBill = "—";
    /// <summary>Cash and bank, combined.</summary>
    [ObservableProperty] private string _cashAndBank = "—";
    [ObservableProperty] private string _receivables = "—";
    [ObservableProperty] private string _payables = "—";
    /// <summary>Today's counter sales by tender — cash, UPI, card and other.</summary>
    [ObservableProperty] private string _tenderSplit = string.Empty;
    [ObservableProperty] private string _shiftState = string.Empty;

    /// <summary>Whether the business figures are shown. Decided at every
    /// refresh from the user's report access.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFlash), nameof(ShowNoDashboardNote))]
    private bool _canSeeBusiness = true;

    /// <summary>Whether the compact daily picture may be fetched — evaluated by
    /// the same rule as CanSeeBusiness, only when the business figures are not
    /// shown.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFlash), nameof(ShowNoDashboardNote))]
    private bool _canSeeFlash;

    /// <summary>The compact daily picture stands in for the business figures.</summary>
    public bool ShowFlash => !CanSeeBusiness && CanSeeFlash;

    /// <summary>Neither the business figures nor the daily picture may be shown.</summary>
    public bool ShowNoDashboardNote => !CanSeeBusiness && !CanSeeFlash;

    public ICommand? StartBillingCommand { get; set; }

    // ---- Today's picture — one compact daily statement -----------------------

    /// <summary>Today's net sales — or "—" when the flash is unavailable.</summary>
    [ObservableProperty] private string _flashNetSales = "—";

    /// <summary>"+3.2% vs yesterday"; empty when there is nothing to compare
    /// with.</summary>
    [ObservableProperty] private string _flashChange = string.Empty;

    [ObservableProperty] private string _flashBills = "—";
    [ObservableProperty] private string _flashAverage = "—";

    [ObservableProperty] private string _flashReturns = "—";

    [ObservableProperty] private string _flashCash = "—";

    /// <summary>The tender modes on one line — "Cash ₹3,240.00   ·   UPI ₹12,510.00".</summary>
    [ObservableProperty] private string _flashModes = string.Empty;

    // ---- Business figures ----

    /// <summary>The header line: "Figures as on 14 Jun 2025 · updated 07:00 PM".</summary>
    [ObservableProperty] private string _dataAsOnText = string.Empty;

    /// <summary>"Today's counter", or "Counter today" when the figures'
    /// effective date is not today.</summary>
    [ObservableProperty] private string _counterTitle = "Today's counter";

    [ObservableProperty]
    private ObservableCollection<MetricCard> _metricCards = new();

    [ObservableProperty]
    private ObservableCollection<QuickActionTile> _quickActions = new();
    public ObservableCollection<RecentVoucherRow> RecentVouchers { get; } = new();
    public ObservableCollection<PeriodCard> Periods { get; } = new();
    public ObservableCollection<MoneyTile> MoneyTiles { get; } = new();
    public ObservableCollection<TrendBar> Trend { get; } = new();
    public ObservableCollection<RankRow> TopCustomers { get; } = new();
    public ObservableCollection<RankRow> TopProducts { get; } = new();
    public ObservableCollection<RankRow> TopReceivables { get; } = new();
    public ObservableCollection<RankRow> TopPayables { get; } = new();
    public ObservableCollection<RankRow> TopSuppliers { get; } = new();

    /// <summary>A small line under the cards — the item group the figures are
    /// limited to. Null when there is none.</summary>
    [ObservableProperty] private string? _scopeNote;

    /// <summary>Whether the business figures have arrived.</summary>
    [ObservableProperty] private bool _hasBusinessData;

    /// <summary>"Sales ₹3.2 Cr   ·   Purchase ₹2.9 Cr   ·   last 12 months" over
    /// the trend chart. Empty when there is no trend.</summary>
    [ObservableProperty]
    private string _trendTotals = string.Empty;

    public IReadOnlyList<GatewayAction> Gateway { get; set; } = Array.Empty<GatewayAction>();

    public DashboardHomeViewModel(ISettingsStore settings, IElraTroClient client)
    {
        _settings = settings;
        _client = client;
    }

    /// <summary>"₹12,34,567" — Indian grouping, whole rupees.</summary>
    private static string Rupees(decimal v) => "₹" + v.ToString("N0", India);

    /// <summary>"₹3,40,000.45" — Indian grouping, rupees and paise.</summary>
    private static string Rupees2(decimal v) => "₹" + v.ToString("N2", India);

    /// <summary>"₹8.12 Cr" / "₹12.4 L" / "₹4,200" — the compact form. Sign once,
    /// before the symbol.</summary>
    public static string Short(decimal v)
    {
        var a = Math.Abs(v);
        var sign = v < 0 ? "-" : "";
        // Compares the absolute value, so a negative figure takes the same unit as a positive one
        // and the sign is put back in front of the rupee symbol: -2,50,00,000 shows as "-₹2.5 Cr".
        // 1_00_00_000 is one crore, and 1_00_000 is one lakh.
        if (a >= 1_00_00_000) return sign + "₹" + (a / 1_00_00_000).ToString("0.##", India) + " Cr";
        if (a >= 1_00_000) return sign + "₹" + (a / 1_00_000).ToString("0.##", India) + " L";
        // Below one lakh the figure is written in full with grouping, with no unit: 99,999 shows
        // as "₹99,999".
        return sign + "₹" + a.ToString("N0", India);
    }

    /// <summary>Growth of <paramref name="now"/> over <paramref name="before"/>,
    /// phrased for the screen — "new" when there is nothing before, null when
    /// both are zero.</summary>
    public static (string Text, bool Up)? Change(decimal now, decimal before)
    {
        // Growth over zero has no percentage. Any non-zero "now" is reported as "new", even a
        // negative one, and zero against zero gives null so the card shows no growth at all.
        if (before == 0)
            return now == 0 ? null : (Text: "new", Up: true);
        // Dividing by the absolute value of the earlier figure keeps the direction right when that
        // figure is negative. From -200 to -100 gives +50.0%, an improvement, where a signed
        // divisor would give -50.0%. The result is rounded to one place before it is shown, so
        // 12.35 becomes "+12.4%".
        var pct = Math.Round((now - before) / Math.Abs(before) * 100, 1, MidpointRounding.AwayFromZero);
        // A rounded zero counts as up and is shown as "+0.0%".
        return ((pct >= 0 ? "+" : "") + pct.ToString("0.0", CultureInfo.InvariantCulture) + "%", pct >= 0);
    }

    /// <summary>Whether the signed-in user may read the business-wide figures.</summary>
    private bool UserCanSeeBusiness() => UserHasReport(BusinessDashboardKey);

    /// <summary>No stored set of report keys → everyone; otherwise only the
    /// listed keys, case-insensitively.</summary>
    private bool UserHasReport(string key)
    {
        // A stored value of null means the key list was never set, and that grants every report.
        // An empty string is not null, so it grants nothing.
        var stored = _settings.Get<string>("CurrentUserReportKeys", null);
        if (stored == null) return true;

        // Entries are trimmed and blanks dropped, so "a, ,b" yields the keys "a" and "b".
        var keys = stored.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return keys.Contains(key, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Today's picture — one compact daily statement: net sales, bills, average
    /// bill, returns, closing cash, the per-mode split and the change against
    /// yesterday.
    /// </summary>
    internal void ApplyFlash(BusinessFlashDto? f)
    {
        if (f == null)
        {
            FlashNetSales = FlashBills = FlashAverage = FlashReturns = FlashCash = "—";
            FlashChange = FlashModes = string.Empty;
            return;
        }

        FlashNetSales = Rupees2(f.Sales.NetSales);
        FlashBills = f.Sales.Bills.ToString("N0", India);
        FlashAverage = Rupees2(f.Sales.AverageBillValue);
        FlashReturns = Rupees2(f.Sales.Returns);
        FlashCash = Rupees2(f.Cash.Closing);
        // The percentage from the flash is shown as it comes, with at most one decimal. Zero gets
        // no "+". A missing value hides the line instead of showing "0%".
        FlashChange = f.Previous.NetSalesChangePercent is { } pct
            ? (pct > 0 ? "+" : "") + pct.ToString("0.#", CultureInfo.InvariantCulture) + "% vs yesterday"
            : string.Empty;
        FlashModes = f.Tenders.Count == 0
            ? "No sales yet today"
            : string.Join("   ·   ", f.Tenders.Select(t => t.Mode + " " + Rupees2(t.Amount)));
    }

    /// <summary>
    /// Fire-and-forget refresh: nothing awaits this.
    /// </summary>
    public void Refresh(string? activeCompanyName = null)
        => _ = RefreshAsync(activeCompanyName, null);

    /// <summary>
    /// The Refresh command.
    /// </summary>
    [RelayCommand]
    private Task Reload() => RefreshAsync(null, null);

    public async Task RefreshAsync(string? activeCompanyName, CompanyDto? company)
    {
        // An explicit name always wins. Without one, the name already on screen is kept, and only
        // an empty screen falls back to the stored active company name.
        CompanyName = string.IsNullOrEmpty(activeCompanyName) ? CompanyName switch
        {
            { Length: > 0 } current => current,
            _ => _settings.Get<string>("ActiveCompanyName", null) ?? string.Empty,
        } : activeCompanyName;

        var hour = DateTime.Now.Hour;
        // Only the first word of the user name is used in the greeting. A blank name drops the ",
        // name" part.
        var firstName = (UserName ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        // The hour boundaries are before 12 for morning, before 17 for afternoon, and evening from
        // 17:00.
        Greeting = (hour < 12 ? "Good morning" : hour < 17 ? "Good afternoon" : "Good evening")
            + (string.IsNullOrEmpty(firstName) ? "" : ", " + firstName);
        TodayText = DateTime.Now.ToString("dddd, d MMMM yyyy", CultureInfo.InvariantCulture);

        if (company != null)
        {
            // AddYears(1) then .AddDays(-1): the inclusive last day.
            var from = company.CurrentFinancialYearFrom;
            // The year is taken as twelve months from the opening date. For an opening of 1 Apr
            // 2025 the last day is 31 Mar 2026, which shows as "FY 2025-26".
            var next = from.AddYears(1);
            var to = next.AddDays(-1);
            FinancialYear = $"FY {from.Year}-{to.Year % 100:00}  ·  {from:dd MMM yyyy} to {to:dd MMM yyyy}";
        }
        else if (string.IsNullOrEmpty(FinancialYear))
        {
            // No company and no stored line — the financial year you are in
            // (opening in April).
            var today = DateTime.Today;
            // January to March belong to the year that opened the previous April. On 10 Feb 2026
            // this gives "FY 2025-26".
            var start = today.Month >= 4 ? today.Year : today.Year - 1;
            FinancialYear = $"FY {start}-{(start + 1) % 100:00}";
        }

        // Access is checked again on every call, before the company check, so a change of user or
        // keys takes effect even when no fetch follows.
        CanSeeBusiness = UserCanSeeBusiness();

        var companyId = _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;
        // With no client or no active company, nothing is fetched and the figures already on
        // screen stay as they are.
        if (_client == null || companyId == Guid.Empty)
            return;
        // A refresh already running is not started again.
        if (IsLoading) return;
        // IsLoading is only read and set on the calling thread before the first await, which is
        // what makes this check-then-set guard against overlapping refreshes.
        IsLoading = true;
        // No stale "could not load" line from the last failed open while a
        // retry is in flight — the line returns only if this one fails too.
        LoadWarning = null;
        // Each attempted call adds one to tries, and each failed one adds one to failures. The two
        // counts together choose between the "server unreachable" and "partial" warnings below.
        var failures = 0;
        var tries = 0;
        var todayDate = DateOnly.FromDateTime(DateTime.Today);
        try
        {
            DetailedDashboardSummaryDto? dash = null;
            if (CanSeeBusiness)
            {
                tries++;
                try { dash = await _client.Reports.GetDetailedDashboardAsync(companyId, null, 10); }
                catch { failures++; }
                // This runs whether or not the fetch succeeded. A failed fetch passes null, which
                // clears the cards instead of leaving the previous company's figures showing.
                ApplyBusiness(dash);

                // ----- Counter: the day-close summary ----------------------------
                //
                // When the call fails the counter is blanked rather than left
                // showing figures from an earlier fetch.
                tries++;
                try
                {
                    var day = await _client.PosShifts.GetDayCloseSummaryAsync(companyId, todayDate);
                    TodaySales = Rupees(day.TotalSales);
                    TodayBills = day.TotalBillsCount.ToString("N0", India);
                    // The average is rounded to whole rupees, with midpoint values rounded away
                    // from zero. It is only worked out when there is at least one bill, which
                    // avoids dividing by zero.
                    AverageBill = day.TotalBillsCount > 0 ? Rupees(Math.Round(day.TotalSales / day.TotalBillsCount, 0, MidpointRounding.AwayFromZero)) : "—";

                    var tenders = new List<string>();
                    // Tenders with zero or negative totals are left out of the split line.
                    if (day.TotalCashSales > 0) tenders.Add("Cash " + Rupees(day.TotalCashSales));
                    if (day.TotalUpiSales > 0) tenders.Add("UPI " + Rupees(day.TotalUpiSales));
                    if (day.TotalCardSales > 0) tenders.Add("Card " + Rupees(day.TotalCardSales));
                    if (day.TotalOtherSales > 0) tenders.Add("Other " + Rupees(day.TotalOtherSales));
                    TenderSplit = tenders.Count > 0
                        ? string.Join("   ·   ", tenders)
                        : "No counter sales yet today";
                    ShiftState = day.OpenShiftsCount > 0
                        ? $"{day.OpenShiftsCount} shift(s) open"
                        : "No shift open";
                }
                catch
                {
                    failures++;
                    TodaySales = TodayBills = AverageBill = "—";
                    TenderSplit = string.Empty;
                    ShiftState = string.Empty;
                }
            }
            else
            {
                // No business figures → the compact daily picture, when the
                // user has access to it.
                ApplyBusiness(null);
                // CanSeeFlash is only re-evaluated on this branch. While the business figures are
                // visible it keeps its last value, but ShowFlash stays false because
                // CanSeeBusiness is true.
                CanSeeFlash = UserHasReport("business-flash");
                if (CanSeeFlash)
                {
                    tries++;
                    try
                    {
                        var flashFetch = await _client.Reports.GetBusinessFlashAsync(
                            companyId, todayDate, todayDate);
                        ApplyFlash(flashFetch);
                    }
                    catch
                    {
                        failures++;
                        ApplyFlash(null);
                    }
                }
            }

            // ----- Recent transactions ---------------------------------------
            //
            // From the dashboard snapshot when it carries them; otherwise the
            // voucher list, with its cancelled status.
            if (dash?.RecentVouchers is { Count: > 0 })
            {
                // The list is cleared only once there is something to replace it. A failed voucher
                // fetch leaves the earlier rows on screen.
                RecentVouchers.Clear();
                foreach (var v in dash.RecentVouchers.Take(10))
                    RecentVouchers.Add(new RecentVoucherRow(
                        v.VoucherId,
                        v.VoucherNumber,
                        v.VoucherTypeName,
                        v.VoucherDate.ToString("dd MMM", CultureInfo.InvariantCulture),
                        Rupees2(v.Amount),
                        v.PartyName,
                        false));
                HasTransactions = true;
            }
            else
            {
                tries++;
                try
                {
                    // Asks for page 1 with ten rows and no filters, matching the Take(10) on the
                    // snapshot path.
                    var page = await _client.Vouchers.GetVouchersAsync(companyId, null, null, null, 1, 10);
                    RecentVouchers.Clear();
                    foreach (var v in page.Items)
                        RecentVouchers.Add(new RecentVoucherRow(
                            v.Id,
                            v.VoucherNumber,
                            v.VoucherTypeName,
                            v.VoucherDate.ToString("dd MMM", CultureInfo.InvariantCulture),
                            Rupees2(v.Amount),
                            v.Narration,
                            v.Status == VoucherStatus.Cancelled));
                    HasTransactions = RecentVouchers.Count > 0;
                }
                catch
                {
                    failures++;
                }
            }

            // The warning names the server only when every attempted call failed. A refresh that
            // made no calls leaves the warning cleared.
            if (failures > 0) LoadWarning = failures == tries
                ? "Could not reach the ElraTro server, so the figures are not shown. Check Database in the status bar, then press Refresh."
                : "Some figures could not be loaded (your role may not have access to them).";
        }
        finally
        {
            // Always reset, even on an unexpected exception, so that later refreshes are not
            // blocked by the guard above.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Fills the period cards, money tiles, trend and rankings from one
    /// dashboard snapshot, or clears them when there is none.
    /// </summary>
    private void ApplyBusiness(DetailedDashboardSummaryDto? d)
    {
        Periods.Clear();
        MoneyTiles.Clear();
        Trend.Clear();
        TopCustomers.Clear(); TopProducts.Clear(); TopReceivables.Clear(); TopPayables.Clear(); TopSuppliers.Clear();
        HasBusinessData = d != null;

        if (d == null)
        {
            Receivables = Payables = CashAndBank = "—";
            DataAsOnText = string.Empty;
            ScopeNote = null;
            TrendTotals = string.Empty;
            return;
        }

        var asOn = d.EffectiveDate;
        // The date comes from the figures' effective date, and the time from the snapshot's
        // timestamp converted to local time. The invariant culture keeps month names and AM/PM in
        // English.
        DataAsOnText = string.Create(CultureInfo.InvariantCulture, $"Figures as on {asOn:dd MMM yyyy} · updated {d.DataAsOn.ToLocalTime():hh:mm tt}");
        // Counter figures always come from today's day-close summary. Only the title changes when
        // the snapshot is dated another day.
        CounterTitle = asOn == DateOnly.FromDateTime(DateTime.Today) ? "Today's counter" : "Counter today";

        var es = d.ExecutiveSummary;
        ScopeNote = string.IsNullOrWhiteSpace(es.ItemGroupName) ? null
            : $"Sales, purchase and gross profit cover the item group \"{es.ItemGroupName}\" (Settings › Report Configuration).";

        // This day, week, month and financial year against the one before,
        // each opening the sales register.
        void Period(string title, string compare, PeriodMetricsDto now, PeriodMetricsDto before)
        {
            // A null delta means both periods had no sales. The card then shows no growth text,
            // and HasGrowth is false.
            var delta = Change(now.Sales, before.Sales);
            Periods.Add(new PeriodCard(
                title, compare,
                Short(now.Sales), delta?.Text ?? "", delta?.Up ?? true, HasChange: delta != null,
                Purchase: Short(now.Purchase), Profit: Short(now.GrossProfit),
                Margin: now.GrossProfitMarginPercent.ToString("0.0", CultureInfo.InvariantCulture) + "%",
                ReportKey: "sales-register"));
        }
        Period("Today", "vs previous day", es.ThisDay, es.PrevDay);
        Period("This week", "vs last week", es.ThisWeek, es.PrevWeek);
        Period("This month", "vs last month", es.ThisMonth, es.PrevMonth);
        Period("This financial year", "vs last year", es.ThisFinYear, es.PrevFinYear);

        var k = d.Kpis;
        CashAndBank = Rupees(k.CashBalance + k.BankBalance);
        Receivables = Rupees(k.TotalReceivables);
        Payables = Rupees(k.TotalPayables);
        MoneyTiles.Add(new MoneyTile("Cash in hand", Rupees(k.CashBalance), "All cash ledgers", k.CashBalance < 0, ReportKey: "cash-bank-summary"));
        // An overdrawn bank balance is flagged only when there is no overdraft limit. With a
        // limit, the subtitle shows the balance still available.
        MoneyTiles.Add(new MoneyTile("Bank balance", Rupees(k.BankBalance), k.BankOdLimit > 0 ? $"Available with OD {Rupees(k.BankAvailableBalance)}" : "All bank accounts", k.BankBalance < 0 && k.BankOdLimit <= 0, ReportKey: "cash-bank-summary"));
        MoneyTiles.Add(new MoneyTile("To receive", Rupees(k.TotalReceivables), $"{k.TotalCustomersCount:N0} customers", false, ReportKey: "outstanding-receivables"));
        MoneyTiles.Add(new MoneyTile("To pay", Rupees(k.TotalPayables), $"{k.TotalSuppliersCount:N0} suppliers", false, ReportKey: "outstanding-payables"));
        MoneyTiles.Add(new MoneyTile("Stock value", Rupees(k.ClosingStockValue), $"{k.TotalStockItemsCount:N0} items", false, ReportKey: "stock-summary"));
        // A negative figure is a fact worth stating — the cushion is gone.
        MoneyTiles.Add(new MoneyTile("Working capital", Rupees(k.NetWorkingCapital), "Current assets less liabilities", k.NetWorkingCapital < 0, ReportKey: "balance-sheet"));

        var totals = d.MonthlySalesVsPurchaseTrend;
        // Sales and purchase share one scale, set by the largest single monthly figure of either
        // kind.
        var max = totals.Count == 0 ? 0 : totals.Max(m => Math.Max(m.SalesAmount, m.PurchaseAmount));
        foreach (var m in totals)
            Trend.Add(new TrendBar(m.MonthLabel,
                Height(m.SalesAmount), Height(m.PurchaseAmount),
                $"{m.MonthLabel} {m.Year}\nSales {Rupees(m.SalesAmount)}\nPurchase {Rupees(m.PurchaseAmount)}"));

        TrendTotals = totals.Count == 0 ? string.Empty
            : $"Sales {Short(totals.Sum(m => m.SalesAmount))}   ·   Purchase {Short(totals.Sum(m => m.PurchaseAmount))}   ·   last {totals.Count} months";

        Rank(TopCustomers, d.TopCustomersMonth, c => (c.Name, c.Amount, c.Count > 0 ? $"{c.Count:N0} bills" : ""));
        Rank(TopProducts, d.TopMovingProducts, p => (p.ItemName, p.SalesValue, (p.QuantitySold.ToString("0.##", India) + " " + p.UnitSymbol).Trim()));
        Rank(TopReceivables, d.TopReceivables, c => (c.Name, c.Amount, ""));
        Rank(TopPayables, d.TopPayables, c => (c.Name, c.Amount, ""));
        Rank(TopSuppliers, d.TopSuppliersMonth, c => (c.Name, c.Amount, c.Count > 0 ? $"{c.Count:N0} bills" : ""));

        // Heights are proportional to the largest figure, which gets the full 150. Any positive
        // value gets at least 2 so a small month stays visible. A zero or negative value gets 0.
        // For example, with a largest figure of 4,00,000, a month of 1,00,000 is 37.5 high.
        double Height(decimal v) => max <= 0 || v <= 0 ? 0 : Math.Max(2, (double)(v / max) * PlotHeight);
    }

    /// <summary>
    /// The first ten non-zero rows, numbered, each with its share of the
    /// largest amount for the bar.
    /// </summary>
    private static void Rank<T>(ObservableCollection<RankRow> into, IReadOnlyList<T> rows, Func<T, (string Name, decimal Amount, string Detail)> pick)
    {
        // Zero rows are dropped before the cut to ten, so the list can be shorter than ten but
        // never pads with empty rows. Order is kept as given.
        var top = rows.Select(pick).Where(r => r.Amount != 0).Take(10).ToList();
        // Bars use absolute values so that negative amounts still get a length. The largest figure
        // is 100, and a row of half that size is 50.
        var largest = top.Count == 0 ? 0 : top.Max(r => Math.Abs(r.Amount));
        var position = 0;
        foreach (var r in top)
            into.Add(new RankRow(++position, r.Name, Rupees(r.Amount), r.Detail,
                largest <= 0 ? 0 : (double)(Math.Abs(r.Amount) / largest) * 100));
    }

    public event Action<Guid>? OpenVoucherRequested;
    public event Action<string>? OpenReportRequested;

    /// <summary>
    /// Asks for the report whose menu card carries <paramref name="key"/>.
    /// </summary>
    [RelayCommand]
    public void OpenReport(string? key)
    {
        if (!string.IsNullOrWhiteSpace(key)) OpenReportRequested?.Invoke(key);
    }

    [RelayCommand]
    public void OpenVoucher(RecentVoucherRow? row)
    {
        if (row != null) OpenVoucherRequested?.Invoke(row.Id);
    }

    [RelayCommand]
    public void RunGateway(GatewayAction? action)
    {
        // The gateway command runs only when it reports that it can execute with no parameter.
        // Otherwise the press is silently ignored.
        if (action != null && action.Command.CanExecute(null))
            action.Command.Execute(null);
    }
}
