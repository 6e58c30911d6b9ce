/*
 * Drives the Home start screen: a greeting, today's date, today's sales and bill count, and
 * low/out-of-stock counts, all for the active company saved in settings. RefreshAsync sets the
 * name, greeting and date first, then loads the day-close summary and the stock counts, awaiting
 * both before it returns. The derived stock properties have no backing fields, so the partial
 * change hooks raise their notifications whenever a count or the checked flag changes. The
 * quick-actions expanded state is read from settings in the constructor and saved back on each
 * later change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Pos.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>One quick-action tile on the welcome view, with an optional keyboard shortcut.</summary>
public record QuickAction(string Label, string Shortcut, string Icon, ICommand Command)
{
    public bool HasShortcut => !string.IsNullOrEmpty(Shortcut);
    /// <summary>
    /// With Shortcut "F2" and Label "Bill", this yields "Bill  (F2)"; with no shortcut it is just
    /// the label.
    /// </summary>
    public string Tip => HasShortcut ? Label + "  (" + Shortcut + ")" : Label;
}

/// <summary>One north-star card on the add-store picker, e.g. "Manufacturing".</summary>
public record StoreType(string Label, string Icon);

/// <summary>
/// The Home start screen — a daily glance. Greeting, today's figures, stock alerts
/// and quick actions.
/// </summary>
public partial class HomeWelcomeViewModel : ViewModelBase
{
    /// <summary>
    /// Used for N0 grouping of sales and bill counts, so 1234567 formats with Indian lakh grouping
    /// as 12,34,567.
    /// </summary>
    private static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");
    private readonly ISettingsStore _settings;
    private readonly IElraTroClient _client;

    [ObservableProperty] private string _greeting = "Welcome";
    [ObservableProperty] private string _companyName = string.Empty;
    [ObservableProperty] private string _todayText = string.Empty;
    /// <summary>
    /// The dash placeholders stay until LoadTodayAsync succeeds; HasTodayFigures tells whether the
    /// two strings hold real figures.
    /// </summary>
    [ObservableProperty] private string _todaySales = "—";
    [ObservableProperty] private string _todayBills = "—";
    [ObservableProperty] private bool _hasTodayFigures;
    [ObservableProperty] private int _lowStockCount;
    [ObservableProperty] private int _outOfStockCount;
    /// <summary>
    /// False until a stock fetch succeeds, so StockHealthy cannot report healthy before any check
    /// or after a failed one.
    /// </summary>
    [ObservableProperty] private bool _stockChecked;

    public bool HasLowStock => LowStockCount > 0;
    public bool HasOutOfStock => OutOfStockCount > 0;
    public bool StockHealthy => StockChecked && LowStockCount == 0 && OutOfStockCount == 0;
    public string LowStockText => $"{LowStockCount:N0} low stock";
    public string OutOfStockText => $"{OutOfStockCount:N0} out of stock";

    [ObservableProperty] private IReadOnlyList<QuickAction> _quickActions = Array.Empty<QuickAction>();

    public ICommand? StartBillingCommand { get; set; }
    public ICommand? OpenDashboardCommand { get; set; }
    public ICommand? OpenLowStockCommand { get; set; }
    public ICommand? OpenOutOfStockCommand { get; set; }

    /// <summary>The "Add a store" picker's north star — what is this business?</summary>
    public IReadOnlyList<StoreType> StoreTypes { get; } = new List<StoreType>
    {
        new("Retail & supermarkets",
            "M3,4H5.5L8,15H18L20.5,7H6.5 M9,18.5A1.5,1.5 0 1 1 9,21.5A1.5,1.5 0 1 1 9,18.5 M17,18.5A1.5,1.5 0 1 1 17,21.5A1.5,1.5 0 1 1 17,18.5"),
        new("Wholesale & distribution",
            "M2,6H14V16H2Z M14,10H18L21,13V16H14 M6,16.5A2,2 0 1 1 6,20.5A2,2 0 1 1 6,16.5 M17,16.5A2,2 0 1 1 17,20.5A2,2 0 1 1 17,16.5"),
        new("Manufacturing",
            "M3,21H21 M4,21V12L9,15V12L14,15V6H18V21 M18,11H20V21"),
        new("Pharmacy & health",
            "M4,6H20V20H4Z M12,9V17 M8,13H16"),
        new("Services & trading",
            "M3,8H21V19H3Z M9,8V5H15V8 M3,13H21 M11,13V15H13V13"),
    };

    [ObservableProperty] private bool _isQuickExpanded = true;

    public HomeWelcomeViewModel(ISettingsStore settings, IElraTroClient client)
    {
        _settings = settings;
        _client = client;
        // Sets the field rather than the property, so OnIsQuickExpandedChanged does not run and
        // the loaded value is not written straight back to settings.
        _isQuickExpanded = settings.Get("HomeQuickExpanded", true);
    }

    partial void OnIsQuickExpandedChanged(bool value) => _settings.Set("HomeQuickExpanded", value);

    /// <summary>
    /// Each derived property that reads LowStockCount needs its own notification, or the bindings
    /// keep showing stale values.
    /// </summary>
    partial void OnLowStockCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasLowStock));
        OnPropertyChanged(nameof(LowStockText));
        OnPropertyChanged(nameof(StockHealthy));
    }

    partial void OnOutOfStockCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasOutOfStock));
        OnPropertyChanged(nameof(OutOfStockText));
        OnPropertyChanged(nameof(StockHealthy));
    }

    partial void OnStockCheckedChanged(bool value) => OnPropertyChanged(nameof(StockHealthy));

    // Toggles the quick-actions block on the welcome view.
    [RelayCommand]
    public void ToggleQuick()
=>IsQuickExpanded = !IsQuickExpanded;

    public async Task RefreshAsync(string? companyName, string? userName)
    {
        CompanyName = !string.IsNullOrWhiteSpace(companyName)
            ? companyName
            : _settings.Get<string?>("ActiveCompanyName") ?? string.Empty;

        var hour = DateTime.Now.Hour;
        var who = (userName ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        // Before 12 gives morning, 12 to 16 afternoon, and 17 onward evening; who is the first
        // space-separated word of userName, and a null or blank name drops the comma suffix.
        Greeting = (hour < 12 ? "Good morning" : hour < 17 ? "Good afternoon" : "Good evening") +
                   (string.IsNullOrEmpty(who) ? "" : ", " + who);
        // The invariant culture keeps weekday and month names in English whatever the machine's
        // culture is.
        TodayText = DateTime.Now.ToString("dddd, d MMMM yyyy", CultureInfo.InvariantCulture);

        var companyId = _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;
        // With no active company, the method returns before either load, so the stock counts keep
        // whatever values they held before.
        if (companyId == Guid.Empty) { HasTodayFigures = false; return; }

        // Today's bill count + sales via the read-only day-close summary (no shift
        // needed), and how many inventory lines want reordering — in parallel.
        var figures = LoadTodayAsync(companyId);
        // LoadTodayAsync is already running when this is awaited, so the stock fetch overlaps the
        // summary call instead of following it.
        await CountStockAlertsAsync();
        await figures;
    }

    private async Task LoadTodayAsync(Guid companyId)
    {
        try
        {
            // The day is taken from the local clock, so the summary covers the machine's calendar
            // day.
            DayCloseSummaryDto summary = await _client.PosShifts.GetDayCloseSummaryAsync(companyId, DateOnly.FromDateTime(DateTime.Today));
            TodaySales = "₹" + summary.TotalSales.ToString("N0", India);
            TodayBills = summary.TotalBillsCount.ToString("N0", India);
            HasTodayFigures = true;
        }
        catch
        {
            HasTodayFigures = false; // a fresh store or a server hiccup — don't fake a figure
        }
    }

    /// <summary>
    /// Counts active physical items that are low or out of stock for the warning chips,
    /// and returns both counts.
    /// </summary>
    public async Task<(int Low, int Out)> CountStockAlertsAsync()
    {
        var companyId = _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;
        // Returns zeros without touching the count properties or StockChecked.
        if (companyId == Guid.Empty) return (0, 0);
        try
        {
            // A null ProductType does not equal "Service", so such items count as physical;
            // inactive items are dropped before any counting.
            var physical = (await _client.Inventory.GetStockItemsAsync(companyId))
                .Where(i => i.IsActive && !string.Equals(i.ProductType, "Service", StringComparison.OrdinalIgnoreCase))
                .ToList();
            LowStockCount = physical.Count(i => ReportCatalog.IsLowStock(i.CurrentStockQty, i.ReorderLevel));
            // A zero or negative quantity counts as out of stock; the low-stock rule is left to
            // ReportCatalog.IsLowStock.
            OutOfStockCount = physical.Count(i => i.CurrentStockQty <= 0);
            StockChecked = true;
        }
        catch
        {
            // The counts are not reset here, so they keep their earlier values.
            StockChecked = false;
        }

        // Reads the properties back, so after a failed fetch the pair is the last successful
        // counts, or zeros if none has succeeded.
        return (LowStockCount, OutOfStockCount);
    }
}
