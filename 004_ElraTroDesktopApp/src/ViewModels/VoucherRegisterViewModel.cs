/*
 * Loads a voucher register for one category and date range through the client's reports API, and
 * turns it into a month-by-month summary plus a filterable voucher list. LoadRegisterAsync fetches
 * the lines, sorts them into _allVouchers, rebuilds the salesman and route choices and the month
 * rows, and then calls ShowVouchers, which rebuilds the visible list and every total and caption.
 * Changing the category reloads, changing any filter goes through ApplyFilters, and opening a
 * month or toggling the view also ends in ShowVouchers. _currentMonth and the _loaded* fields
 * carry the last load's scope between these calls. A load counter drops stale responses, and the
 * CSV and HTML exports write the current view to the desktop using the grid's saved column layout.
 */
using System.Collections.ObjectModel;
using System.IO;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Reports;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
///     Voucher registers per category: a month-wise summary ending in a "Grand Total"
///     row, where selecting a month shows that month's vouchers with search, salesman,
///     route and payment filters. Export covers the current view.
/// </summary>
public partial class VoucherRegisterViewModel : ViewModelBase, IKeyboardScreen
{
    /// <summary>Layout-settings id of the Sale register's voucher grid; other categories append their name.</summary>
    public const string VoucherGridId = "VoucherRegisterFull";

    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly IReportExportService _exportService;

    /// <summary>
    /// Setting this runs OnSelectedCategoryChanged, which updates the title and flags and starts a
    /// reload.
    /// </summary>
    [ObservableProperty] private VoucherCategory _selectedCategory = VoucherCategory.Sales;
    [ObservableProperty] private string _categoryTitle = "Sales Register";
    /// <summary>
    /// Defaults to 1 April of the current April-to-March year: in February 2025 this gives
    /// 1-Apr-2024, and in May 2025 it gives 1-Apr-2025.
    /// </summary>
    [ObservableProperty] private DateOnly _fromDate = new(DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1, 4, 1);
    [ObservableProperty] private DateOnly _toDate = DateOnly.FromDateTime(DateTime.Today);
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private decimal _totalAmount;
    [ObservableProperty] private decimal _averageAmount;
    [ObservableProperty] private decimal _totalTaxable;
    [ObservableProperty] private decimal _totalDiscount;
    [ObservableProperty] private decimal _totalTax;
    [ObservableProperty] private decimal _totalPaid;
    [ObservableProperty] private decimal _totalBalance;
    [ObservableProperty] private string _totalsText = string.Empty;

    /// <summary>
    ///     Sales, purchases and debit/credit notes show the bill detail (taxable value,
    ///     tax, discount, party GSTIN); the other registers list amounts only.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDetailList))]
    [NotifyPropertyChangedFor(nameof(ShowSimpleList))]
    private bool _hasBillDetail;

    /// <summary>
    ///     Settlement (paid / balance / status) applies to sales and purchases only.
    /// </summary>
    [ObservableProperty] private bool _hasPayment;

    public bool ShowVoucherList => !ShowMonthly;
    public bool ShowDetailList => !ShowMonthly && HasBillDetail;
    public bool ShowSimpleList => !ShowMonthly && !HasBillDetail;
    /// <summary>
    /// This flag is also passed to the register request, so profit figures are asked for only for
    /// these two categories.
    /// </summary>
    public bool ShowProfit => SelectedCategory is VoucherCategory.Sales or VoucherCategory.PosInvoice;

    public bool ShowSalesmanRoute => SelectedCategory is VoucherCategory.Sales or VoucherCategory.CreditNote or VoucherCategory.PosInvoice;

    /// <summary>
    ///     Layout-settings grid ids. Sale keeps "VoucherRegisterFull"; every other
    ///     category gets its own id with the category name appended.
    /// </summary>
    public string DetailGridId => SelectedCategory == VoucherCategory.Sales
        ? VoucherGridId
        : $"{VoucherGridId}_{SelectedCategory}";

    /// <summary>
    ///     Monthly-summary grid id per kind of register: with settlement, with bill
    ///     detail only, or amounts only.
    /// </summary>
    public string MonthGridId => HasPayment
        ? "VoucherRegisterMonths"
        : HasBillDetail
            ? "VoucherRegisterMonths_Notes"
            : "VoucherRegisterMonths_Plain";

    /// <summary>True once any filter is active — a filtered view is force-switched to the voucher list.</summary>
    public bool IsFiltered =>
        !string.IsNullOrWhiteSpace(SearchText) || SalesmanFilter != AllSalesmen || RouteFilter != AllRoutes || PaymentFilter != PaymentFilters[0];

    public string ViewToggleText => ShowMonthly ? "Voucher List" : "Monthly Summary";

    /// <summary>
    ///     Caption above the voucher list: "April 2025 · 01-Apr-2025 to 30-Apr-2025 · 124
    ///     vouchers · filtered" by month, "All vouchers · …" from the summary.
    /// </summary>
    [ObservableProperty] private string _listCaption = string.Empty;

    /// <summary>True while the month-wise summary is showing; false once a month is drilled into.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowVoucherList))]
    [NotifyPropertyChangedFor(nameof(ShowDetailList))]
    [NotifyPropertyChangedFor(nameof(ShowSimpleList))]
    [NotifyPropertyChangedFor(nameof(ViewToggleText))]
    private bool _showMonthly = true;

    /// <summary>
    /// Holds one row per calendar month in the loaded range, followed by a final row flagged as the
    /// total.
    /// </summary>
    public ObservableCollection<RegisterMonthRow> MonthRows { get; } = [];
    /// <summary>
    /// Index 0 is always the "all" entry; Refill keeps that entry first on every load.
    /// </summary>
    public ObservableCollection<string> SalesmanOptions { get; } = [AllSalesmen];
    public ObservableCollection<string> RouteOptions { get; } = [AllRoutes];
    public ObservableCollection<VoucherCategory> AvailableCategories { get; } =
    [
        VoucherCategory.Sales, VoucherCategory.PosInvoice, VoucherCategory.Purchase,
        VoucherCategory.Payment, VoucherCategory.Receipt, VoucherCategory.Contra, VoucherCategory.Journal,
        VoucherCategory.DebitNote, VoucherCategory.CreditNote,
        VoucherCategory.ManufacturingJournal, VoucherCategory.StockJournal, VoucherCategory.PhysicalStock
    ];

    /// <summary>Every loaded voucher, for filtering and month selection (the Grand Total row's scope).</summary>
    private List<VoucherRegisterRowItem> _allVouchers = [];

    /// <summary>The set the Vouchers grid shows — the selected month, or everything when none is selected.</summary>
    public ObservableCollection<VoucherRegisterRowItem> Vouchers { get; } = [];

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _salesmanFilter = AllSalesmen;
    [ObservableProperty] private string _routeFilter = AllRoutes;
    [ObservableProperty] private string _paymentFilter = "All bills";

    public const string AllSalesmen = "All salesmen";
    public const string AllRoutes = "All routes";
    public static IReadOnlyList<string> PaymentFilters { get; } = ["All bills", "Unpaid", "Partly paid", "Paid", "Pending (unpaid + partly)"];

    /// <summary>The full voucher-style column catalogue; per-category subsets are the has-flag columns below.</summary>
    public static IReadOnlyList<RegisterColumn> Columns { get; } =
    [
        new("Vch No.", false, true, r => r.VoucherNumber),
        new("Date", false, true, r => r.VoucherDate.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture)),
        new("Particulars (Party)", false, true, r => r.PartyName),
        new("GSTIN", false, true, r => r.PartyGstin),
        new("Taxable Value", true, true, r => r.Taxable),
        new("Tax", true, true, r => r.Tax),
        new("Discount", true, true, r => r.Discount),
        new("Net Amount", true, true, r => r.Amount),
        new("Paid", true, true, r => r.Paid),
        new("Balance", true, true, r => r.Balance),
        new("Status", false, true, r => r.PaymentStatus),
        new("Salesman", false, true, r => r.SalesmanName),
        new("Route", false, true, r => r.RouteName),
        new("Vch Type", false, true, r => r.VoucherType),
        new("State", false, false, r => r.PartyState),
        new("Ref No.", false, false, r => r.ReferenceNumber),
        new("Qty", true, false, r => r.Quantity),
        new("CGST", true, false, r => r.Cgst),
        new("SGST", true, false, r => r.Sgst),
        new("IGST", true, false, r => r.Igst),
        new("Cess", true, false, r => r.Cess),
        new("Other Charges", true, false, r => r.OtherCharges),
        new("Round Off", true, false, r => r.RoundOff),
        new("Cashier", false, false, r => r.CashierName),
        new("Vehicle No.", false, false, r => r.VehicleNumber),
        new("Narration", false, false, r => r.Narration),
        new("Gross Profit", true, true, r => r.GrossProfit),
        new("GP %", true, true, r => r.GrossProfitPercent)
    ];

    public event Action<Guid>? RequestOpenVoucher;
    public event Action? RequestClose;

    /// <summary>
    /// Each load takes the next number; a response whose number is no longer current is dropped, so
    /// only the newest request updates the view.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// These stay default until a load succeeds, and several methods check for that to skip work
    /// before any data exists.
    /// </summary>
    private DateOnly _loadedFrom, _loadedTo;
    private decimal _loadedTotal;
    /// <summary>
    /// This is the drilled-into month, or null for the whole range; ApplyFilters and ClearFilters
    /// reuse it so filtering keeps the month.
    /// </summary>
    private RegisterMonthRow? _currentMonth;
    /// <summary>
    /// While true, ApplyFilters does nothing, so a batch of filter changes rebuilds the list once
    /// instead of once per property.
    /// </summary>
    private bool _suspendFilters;
    [ObservableProperty] private VoucherRegisterRowItem? _selectedVoucher;

    public VoucherRegisterViewModel(IElraTroClient client, ISettingsStore settings, IReportExportService exportService)
    {
        _client = client;
        _settings = settings;
        _exportService = exportService;
    }

    /// <summary>
    /// When the requested category differs from the current one, the property setter starts the
    /// load on its own and this method returns without awaiting that load. Otherwise it refreshes
    /// the title and flags and awaits the load itself.
    /// </summary>
    public async Task InitializeAsync(VoucherCategory? initialCategory = null)
    {
        if (initialCategory.HasValue && initialCategory.Value != SelectedCategory)
        {
            // The category change reloads the new register.
            SelectedCategory = initialCategory.Value;
            return;
        }

        UpdateTitle();
        await LoadRegisterAsync();
    }

    /// <summary>
    /// The load is started without awaiting it; the version counter inside LoadRegisterAsync covers
    /// overlapping loads when categories change quickly.
    /// </summary>
    partial void OnSelectedCategoryChanged(VoucherCategory value)
    {
        UpdateTitle();
        _ = LoadRegisterAsync();
    }

    /// <summary>
    /// Returning to the summary clears the month selection and restores the full loaded range in
    /// the date boxes, so the next list shows every voucher.
    /// </summary>
    partial void OnShowMonthlyChanged(bool value)
    {
        if (value && _loadedFrom != default) ShowVouchers(null);
    }

    partial void OnSearchTextChanged(string value)
    {
        ApplyFilters();
    }

    partial void OnSalesmanFilterChanged(string value)
    {
        ApplyFilters();
    }

    partial void OnRouteFilterChanged(string value)
    {
        ApplyFilters();
    }

    partial void OnPaymentFilterChanged(string value)
    {
        ApplyFilters();
    }

    /// <summary>
    /// Sets the title and the bill-detail and payment flags from the category. The computed
    /// properties that depend on the category or the flags get explicit change notices, because
    /// nothing else raises them.
    /// </summary>
    private void UpdateTitle()
    {
        CategoryTitle = SelectedCategory switch
        {
            VoucherCategory.Sales => "Sales Register",
            VoucherCategory.PosInvoice => "POS Register",
            VoucherCategory.Purchase => "Purchase Register",
            VoucherCategory.Payment => "Payment Register",
            VoucherCategory.Receipt => "Receipt Register",
            VoucherCategory.Contra => "Contra Register",
            VoucherCategory.Journal => "Journal Register",
            VoucherCategory.DebitNote => "Debit Note Register",
            VoucherCategory.CreditNote => "Credit Note Register",
            VoucherCategory.ManufacturingJournal => "Manufacturing Journal Register",
            VoucherCategory.StockJournal => "Stock Transfer Register",
            VoucherCategory.PhysicalStock => "Physical Stock Register",
            _ => SelectedCategory + " Register"
        };

        // Changing HasBillDetail also notifies ShowDetailList and ShowSimpleList through its
        // attributes.
        HasBillDetail = SelectedCategory is VoucherCategory.Sales or VoucherCategory.Purchase or VoucherCategory.DebitNote or VoucherCategory.CreditNote or VoucherCategory.PosInvoice;
        HasPayment = SelectedCategory is VoucherCategory.Sales or VoucherCategory.Purchase or VoucherCategory.PosInvoice;
        OnPropertyChanged(nameof(ShowProfit));
        OnPropertyChanged(nameof(ShowSalesmanRoute));
        OnPropertyChanged(nameof(DetailGridId));
        OnPropertyChanged(nameof(MonthGridId));
    }

    [RelayCommand]
    public async Task LoadRegisterAsync()
    {
        // Both a missing setting and an empty Guid count as no company, and nothing is loaded.
        var companyId = _settings.Get<Guid?>("ActiveCompanyId", null);
        if (companyId is null || companyId == Guid.Empty)
        {
            StatusMessage = "No active company selected.";
            return;
        }

        if (FromDate > ToDate)
        {
            StatusMessage = "The From date is after the To date.";
            return;
        }

        // Example: a load numbered 1 is still running when load 2 starts. When load 1 returns, 1
        // is no longer equal to 2, so its result, error and IsLoading reset are all skipped.
        var version = ++_loadVersion;
        try
        {
            IsLoading = true;
            StatusMessage = $"Loading {CategoryTitle}...";

            var dto = await _client.Reports.GetVoucherRegisterAsync(companyId.Value, SelectedCategory, FromDate, ToDate, ShowProfit);
            if (version != _loadVersion) return;  // superseded by a newer load

            _loadedFrom = FromDate;
            _loadedTo = ToDate;
            // The server's total is kept so the unfiltered whole-range view shows it rather than a
            // sum recomputed from the rows.
            _loadedTotal = dto.Total;
            _currentMonth = null;
            Vouchers.Clear();
            MonthRows.Clear();

            // For example, "Sales Register" becomes "Sales", which is the type name handed to each
            // row item.
            var typeName = CategoryTitle.Replace(" Register", "");
            // Rows are sorted by date, and within a day by voucher number using the shared
            // voucher-number comparer.
            _allVouchers = dto.Lines
                .OrderBy(v => v.VoucherDate).ThenBy(v => v.VoucherNumber, BranoRel.Application.Common.Ordering.VoucherNumberComparer.Instance)
                .Select(v => VoucherRegisterRowItem.From(v, typeName))
                .ToList();

            Refill(SalesmanOptions, AllSalesmen, _allVouchers.Select(v => v.SalesmanName));
            Refill(RouteOptions, AllRoutes, _allVouchers.Select(v => v.RouteName));
            // A filter value that no longer appears in the new options is reset to its "all"
            // entry. Filtering is suspended here because ShowVouchers(null) rebuilds the list
            // further down anyway.
            _suspendFilters = true;
            if (!SalesmanOptions.Contains(SalesmanFilter)) SalesmanFilter = AllSalesmen;
            if (!RouteOptions.Contains(RouteFilter)) RouteFilter = AllRoutes;
            _suspendFilters = false;

            // One row per calendar month across the range — months with no vouchers
            // show zero rather than disappearing.
            for (var m = new DateOnly(FromDate.Year, FromDate.Month, 1); m <= ToDate && MonthRows.Count < 240; m = m.AddMonths(1))
            {
                // The first and last months are clipped to the range. For 15-Mar to 10-May the
                // rows are 15-Mar–31-Mar, 1-Apr–30-Apr and 1-May–10-May, and the loop stops at
                // 1-Jun. The 240-row cap limits the loop to twenty years of months.
                var start = m < FromDate ? FromDate : m;
                var end = m.AddMonths(1).AddDays(-1);
                if (end > ToDate) end = ToDate;
                // A missing balance counts as zero in the month's balance sum.
                var targets = _allVouchers.Where(v => v.VoucherDate >= start && v.VoucherDate <= end).ToList();
                MonthRows.Add(new RegisterMonthRow(
                    m.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
                    start, end, targets.Count, targets.Sum(v => v.Amount),
                    false, targets.Sum(v => v.Taxable), targets.Sum(v => v.Tax),
                    targets.Sum(v => v.Balance ?? 0m)));
            }

            // The total row uses the server's total amount, but sums taxable, tax and balance from
            // the loaded rows.
            MonthRows.Add(new RegisterMonthRow("Grand Total", FromDate, ToDate, _allVouchers.Count, dto.Total, true,
                _allVouchers.Sum(v => v.Taxable), _allVouchers.Sum(v => v.Tax), _allVouchers.Sum(v => v.Balance ?? 0m)));

            ShowVouchers(null);  // nothing selected — the Vouchers pane lists everything
            StatusMessage = $"Loaded {_allVouchers.Count} vouchers totaling ₹{dto.Total:N2}.";
        }
        catch (System.Exception ex)
        {
            // Only the current load reports an error; a superseded one fails silently.
            if (version == _loadVersion) StatusMessage = "Error loading register: " + ex.Message;
        }
        finally
        {
            if (version == _loadVersion) IsLoading = false;
        }
    }

    /// <summary>
    /// Blank values are dropped and the rest are trimmed, de-duplicated ignoring case (the first
    /// spelling seen is kept) and sorted. The "all" entry comes first, so "North" and " north "
    /// produce one "North" option.
    /// </summary>
    private static void Refill(ObservableCollection<string> target, string all, IEnumerable<string> values)
    {
        var distinct = values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList();
        target.Clear();
        target.Add(all);
        foreach (var v in distinct) target.Add(v);
    }

    /// <summary>
    /// A voucher passes only if it meets every active filter. "All bills" matches none of the
    /// switch cases, so it lets every payment status through.
    /// </summary>
    private bool Matches(VoucherRegisterRowItem v)
    {
        // The row's name is trimmed before comparing, to match the trimmed option values produced
        // by Refill.
        if (SalesmanFilter != AllSalesmen && !string.Equals(v.SalesmanName?.Trim(), SalesmanFilter, StringComparison.OrdinalIgnoreCase)) return false;
        if (RouteFilter != AllRoutes && !string.Equals(v.RouteName?.Trim(), RouteFilter, StringComparison.OrdinalIgnoreCase)) return false;
        switch (PaymentFilter)
        {
            case "Unpaid": case "Partly paid": case "Paid": if (v.PaymentStatus != PaymentFilter) return false; break;
            case "Pending (unpaid + partly)":
                if (v.PaymentStatus is not ("Unpaid" or "Partly paid")) return false;
                break;
        }
        // The search is a case-insensitive substring match on any of the listed text fields,
        // including the amount's display text.
        var q = SearchText?.Trim();
        if (string.IsNullOrEmpty(q)) return true;
        static bool Has(string? s, string q) => s is not null && s.Contains(q, StringComparison.OrdinalIgnoreCase);
        return Has(v.VoucherNumber, q) || Has(v.PartyName, q) || Has(v.PartyGstin, q)
            || Has(v.SalesmanName, q) || Has(v.RouteName, q) || Has(v.Narration, q)
            || Has(v.ReferenceNumber, q) || Has(v.VehicleNumber, q) || Has(v.CashierName, q)
            || Has(v.VoucherType, q) || Has(v.AmountText, q);
    }

    /// <summary>
    /// IsFiltered is computed from four properties and has no automatic notice, so it is raised
    /// here before the list is rebuilt.
    /// </summary>
    private void ApplyFilters()
    {
        if (_suspendFilters || _loadedFrom == default) return;
        OnPropertyChanged(nameof(IsFiltered));
        ShowVouchers(_currentMonth);
        // Turning on a filter while the summary is showing switches to the list, so the filtered
        // rows are visible.
        if (ShowMonthly && IsFiltered) ShowMonthly = false;  // a filtered view lands on the list
    }

    /// <summary>
    /// The four filters are reset under suspension, and the list is rebuilt once for the current
    /// month. The view is left as it is.
    /// </summary>
    [RelayCommand]
    public void ClearFilters()
    {
        _suspendFilters = true;
        SearchText = string.Empty;
        SalesmanFilter = AllSalesmen;
        RouteFilter = AllRoutes;
        PaymentFilter = PaymentFilters[0];
        _suspendFilters = false;
        OnPropertyChanged(nameof(IsFiltered));
        if (_loadedFrom != default) ShowVouchers(_currentMonth);
    }

    /// <summary>
    /// A null month or the total row both mean the whole loaded range. Example: opening "April
    /// 2025" narrows the rows to its Start–End dates and applies Matches. The date boxes move to
    /// that month's range, and a later null call moves them back to the loaded range.
    /// </summary>
    private void ShowVouchers(RegisterMonthRow? month)
    {
        var isMonth = month is not null && !month.IsTotal;
        _currentMonth = isMonth ? month : null;
        Vouchers.Clear();
        IEnumerable<VoucherRegisterRowItem> source = isMonth
            ? _allVouchers.Where(v => v.VoucherDate >= month!.Start && v.VoucherDate <= month.End)
            : _allVouchers;
        foreach (var v in source.Where(Matches)) Vouchers.Add(v);
        if (_loadedFrom != default)
        {
            // The date boxes follow the view, so a reload made after drilling in fetches only the
            // shown month's range.
            FromDate = isMonth ? month!.Start : _loadedFrom;
            ToDate = isMonth ? month!.End : _loadedTo;
        }

        TotalCount = Vouchers.Count;
        // The server total is used only for the whole, unfiltered range; a month or filtered view
        // sums the shown rows instead.
        TotalAmount = isMonth || IsFiltered ? Vouchers.Sum(v => v.Amount) : _loadedTotal;
        // The average is rounded to two places, away from zero at the midpoint; an empty list
        // gives 0 rather than dividing by zero.
        AverageAmount = TotalCount > 0 ? Math.Round(TotalAmount / TotalCount, 2, MidpointRounding.AwayFromZero) : 0m;
        TotalTaxable = Vouchers.Sum(v => v.Taxable);
        TotalDiscount = Vouchers.Sum(v => v.Discount);
        TotalTax = Vouchers.Sum(v => v.Tax);
        // A missing paid or balance value counts as zero in these totals.
        TotalPaid = Vouchers.Sum(v => v.Paid ?? 0m);
        TotalBalance = Vouchers.Sum(v => v.Balance ?? 0m);

        // Registers with bill detail list taxable, discount, tax and net amounts, and add paid and
        // balance when HasPayment is set. Other registers show only the count and the total.
        TotalsText = HasBillDetail
            ? $"{TotalCount} bills · Taxable ₹{Fmt.AmtZero(TotalTaxable)} · Discount ₹{Fmt.AmtZero(TotalDiscount)} · Tax ₹{Fmt.AmtZero(TotalTax)} · Net ₹{Fmt.AmtZero(TotalAmount)}"
              + (HasPayment ? " · Paid ₹" + Fmt.AmtZero(TotalPaid) + " · Balance ₹" + Fmt.AmtZero(TotalBalance) : string.Empty)
            : $"{TotalCount} vouchers · Total ₹{Fmt.AmtZero(TotalAmount)}";
        var filtered = IsFiltered ? " · filtered" : string.Empty;  // only when the list is actually filtered
        ListCaption = isMonth
            ? $"{month!.Month} · {FromDate:dd-MMM-yyyy} to {ToDate:dd-MMM-yyyy} · {TotalCount} vouchers{filtered}"
            : $"All vouchers · {FromDate:dd-MMM-yyyy} to {ToDate:dd-MMM-yyyy}{filtered}";
    }

    /// <summary>Double-clicking a month drills into its vouchers.</summary>
    [RelayCommand]
    public void OpenMonth(RegisterMonthRow? month)
    {
        // Opening the total row shows the whole range, as if no month were selected.
        if (month is null) return;
        ShowVouchers(month.IsTotal ? null : month);
        ShowMonthly = false;
    }

    /// <summary>
    ///     Flips between the month-wise Monthly Summary and the voucher list.
    ///     Returning to the summary also drops the month selection, so the
    ///     next entry is the whole-range list.
    /// </summary>
    [RelayCommand]
    public void ToggleView()
    {
        // Before leaving the summary the month selection is cleared, so the list opens on the
        // whole range. Going back to the summary runs OnShowMonthlyChanged, which resets it again.
        if (ShowMonthly) ShowVouchers(null);
        ShowMonthly = !ShowMonthly;
    }

    /// <summary>
    ///     Sends the given voucher, falling back to the selected row.
    /// </summary>
    [RelayCommand]
    public async Task ShareVoucherAsync(VoucherRegisterRowItem? row)
    {
        // A row without an id counts as no selection. The send goes through the shared service,
        // which may be absent, and the false argument is passed as it stands.
        row ??= SelectedVoucher;
        if (row is null || row.VoucherId == Guid.Empty)
        {
            StatusMessage = "Select the voucher to send.";
            return;
        }
        var svc = ShareService.Current;
        if (svc is null) { StatusMessage = "Sending is not available."; return; }
        await svc.ShareVoucherAsync(row.VoucherId, false);
    }

    /// <summary>Double-clicking a voucher row opens it in the voucher window.</summary>
    [RelayCommand]
    public void OpenVoucher(VoucherRegisterRowItem? row)
    {
        // Rows without an id are ignored. Opening the voucher is left to whoever subscribes to
        // RequestOpenVoucher.
        if (row is not null && row.VoucherId != Guid.Empty) RequestOpenVoucher?.Invoke(row.VoucherId);
    }

    /// <summary>Visible columns in display order, with the category's bill-detail subset applied.</summary>
    private List<RegisterColumn> ExportColumns()
    {
        // These header sets are removed according to the category's flags: detail columns without
        // bill detail, settlement columns without payment, and salesman and route where they do
        // not apply.
        HashSet<string> detailOnly = ["GSTIN", "Taxable Value", "Tax", "Discount", "Paid", "Balance", "Status", "Salesman", "Route", "State", "Ref No.", "Qty", "CGST", "SGST", "IGST", "Cess", "Other Charges", "Round Off", "Cashier", "Vehicle No."];
        HashSet<string> profit = ["Gross Profit", "GP %"];
        HashSet<string> paymentCols = ["Paid", "Balance", "Status"];
        HashSet<string> salesmanRoute = ["Salesman", "Route"];
        ErpGridLayoutState? layout = null;
        // A failed read of the saved layout falls back to the catalogue defaults.
        try
        {
            layout = _settings.Get<ErpGridLayoutState?>("elratro.grid." + DetailGridId, null);
        }
        catch
        {
        }

        var selected = new List<(RegisterColumn Column, int Idx)>();
        for (var i = 0; i < Columns.Count; i++)
        {
            var c = Columns[i];
            if (!HasBillDetail && detailOnly.Contains(c.Header)) continue;
            if (!HasPayment && paymentCols.Contains(c.Header)) continue;
            // The profit columns appear only when profit applies to the category and at least one
            // shown row carries a gross profit value.
            if (profit.Contains(c.Header) && !(ShowProfit && Vouchers.Any(v => v.GrossProfit.HasValue))) continue;
            if (!ShowSalesmanRoute && salesmanRoute.Contains(c.Header)) continue;

            var visible = c.VisibleByDefault;
            var order = i;

            // A saved layout is applied only to bill-detail registers. It can hide or show a
            // column, and a non-negative display index replaces the catalogue position.
            if (HasBillDetail && layout?.Columns != null && layout.Columns.TryGetValue(c.Header, out var state) && state != null)
            {
                visible = state.IsVisible;
                if (state.DisplayIndex >= 0) order = state.DisplayIndex;
            }

            if (visible) selected.Add((c, order));
        }

        // Columns are sorted by their chosen index. OrderBy keeps catalogue order when two indexes
        // are equal.
        return selected.OrderBy(s => s.Idx).Select(s => s.Column).ToList();
    }

    /// <summary>
    /// Decimal values in number columns are rounded to two places, away from zero at the midpoint
    /// (12.345 becomes 12.35). Other values pass through unchanged.
    /// </summary>
    private static object? Cell(RegisterColumn c, VoucherRegisterRowItem r)
    {
        object? v = c.Value(r);
        if (v is decimal d && c.IsNumber) return Math.Round(d, 2, MidpointRounding.AwayFromZero);
        if (v is null && c.IsNumber) return null;
        return v;
    }

    [RelayCommand]
    public async Task ExportCsvAsync()
    {
        // The export covers exactly the rows now in Vouchers, so it reflects the month and filters
        // in view.
        var cols = ExportColumns();
        var csv = _exportService.GenerateCsv(
            cols.Select(c => c.Header).ToArray(),
            Vouchers,
            r => cols.Select(c => Cell(c, r)).ToArray());

        var dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        // The file name is the title with spaces turned into underscores plus a local timestamp,
        // e.g. "Sales_Register_<stamp>.csv", saved to the user's desktop folder.
        var filename = Path.Combine(dir, $"{CategoryTitle.Replace(" ", "_")}_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
        await _exportService.SaveToFileAsync(filename, csv);
        StatusMessage = $"Exported CSV to {filename}";
    }

    [RelayCommand]
    public async Task ExportHtmlAsync()
    {
        // The summary block reuses the totals computed by ShowVouchers, so it always agrees with
        // the list being exported.
        var cols = ExportColumns();
        List<(string Label, string Value)> summary =
        [
            ("Register", CategoryTitle),
            ("Total Vouchers", TotalCount.ToString()),
            ("Total Turnover", $"₹{TotalAmount:N2}"),
            ("Average Ticket", $"₹{AverageAmount:N2}")
        ];
        if (HasBillDetail)
        {
            summary.Add(("Taxable Value", $"₹{TotalTaxable:N2}"));
            summary.Add(("Tax", $"₹{TotalTax:N2}"));
        }

        if (HasPayment)
        {
            summary.Add(("Paid", $"₹{TotalPaid:N2}"));
            summary.Add(("Balance", $"₹{TotalBalance:N2}"));
        }

        // When a filter is active, the summary gains a line describing it, as built by
        // FilterDescription.
        if (IsFiltered) summary.Add(("Filter", FilterDescription()));
        // A missing company name in settings becomes an empty string in the report heading.
        var html = _exportService.GenerateHtml(
            CategoryTitle,
            _settings.Get<string?>("ActiveCompanyName", null) ?? string.Empty,
            $"{FromDate:dd-MMM-yyyy} to {ToDate:dd-MMM-yyyy}",
            cols.Select(c => c.Header).ToArray(),
            Vouchers,
            r => cols.Select(c => Cell(c, r)).ToArray(),
            summary);

        var dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        var filename = Path.Combine(dir, $"{CategoryTitle.Replace(" ", "_")}_{DateTime.Now:yyyyMMdd_HHmmss}.html");
        await _exportService.SaveToFileAsync(filename, html);
        StatusMessage = $"Exported HTML/Print view to {filename}";
    }

    /// <summary>
    /// Lists only the active filters, joined by " · ". For example, a search for "abc" with the
    /// Unpaid filter gives "\"abc\" · Unpaid".
    /// </summary>
    private string FilterDescription()
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(SearchText)) parts.Add("\"" + SearchText.Trim() + "\"");
        if (SalesmanFilter != AllSalesmen) parts.Add("Salesman: " + SalesmanFilter);
        if (RouteFilter != AllRoutes) parts.Add("Route: " + RouteFilter);
        if (PaymentFilter != PaymentFilters[0]) parts.Add(PaymentFilter);
        return string.Join(" · ", parts);
    }

    [RelayCommand]
    public void Close()
    {
        // Closing the window is left to whoever subscribes to RequestClose.
        RequestClose?.Invoke();
    }

    /// <summary>Voucher-register shortcuts: Alt+W sends the selected voucher; Esc clears the search, backs out to the summary, then closes.</summary>
    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        // Alt+W works only in the list view, where a voucher row can be selected. The send runs
        // without being awaited.
        if (key == Key.W && modifiers == KeyModifiers.Alt && !ShowMonthly)
        {
            _ = ShareVoucherAsync(null);
            return true;
        }

        // Esc is always reported as handled. In the list with the search box focused, a first
        // press clears the search; a later press returns to the summary, and one more closes the
        // window.
        if (key == Key.Escape)
        {
            // First press clears the search; the next ones back out and close.
            if (inTextInput && !string.IsNullOrEmpty(SearchText)) { SearchText = string.Empty; return true; }
            // Inside the voucher list, Esc backs out to the month-wise summary; from the
            // summary (or when there are no months) it closes the window.
            if (!ShowMonthly && MonthRows.Count > 0) { ShowMonthly = true; return true; }
            Close();
            return true;
        }

        return false;
    }
}
