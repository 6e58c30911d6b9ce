/*
 * Loads business KPIs for the active company from the reports API into observable properties and
 * two bound collections, and can export the metric list as an HTML file on the desktop.
 * LoadMonitorAsync awaits up to four report calls in sequence. A version counter stops an older
 * load from writing once a newer load has started. Escape calls Close, which raises RequestClose.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Core.Reports;
using System.Collections.Generic;
using System.IO;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Value holds already formatted text, so the on-screen list and the HTML export show the same
/// strings.
/// </summary>
public record KpiMetricDisplayItem(string Category, string MetricName, string Value, string? Subtitle = null);
public record TopCustomerRowItem(string CustomerName, decimal TotalSales, int InvoiceCount);

public partial class BusinessMonitorViewModel : ViewModelBase, IKeyboardScreen
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly IReportExportService _exportService;

    [ObservableProperty]
    private DateOnly _asOfDate = DateOnly.FromDateTime(DateTime.Today);

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private int _totalVouchers;

    [ObservableProperty]
    private int _totalLedgers;

    [ObservableProperty]
    private int _totalStockItems;

    [ObservableProperty]
    private decimal _cashInflow;

    [ObservableProperty]
    private decimal _cashOutflow;

    [ObservableProperty]
    private decimal _netCashBalance;

    /// <summary>
    /// Bumped at the start of each load that passes the company check. Each load keeps its own copy
    /// and compares it after every await.
    /// </summary>
    private int _loadVersion;

    public ObservableCollection<KpiMetricDisplayItem> Metrics { get; } = new();
    public ObservableCollection<TopCustomerRowItem> TopCustomers { get; } = new();

    public event Action? RequestClose;

    public BusinessMonitorViewModel(IElraTroClient client, ISettingsStore settings, IReportExportService exportService)
    {
        _client = client;
        _settings = settings;
        _exportService = exportService;
    }

    public async Task InitializeAsync()
    {
        await LoadMonitorAsync();
    }

    [RelayCommand]
    public async Task LoadMonitorAsync()
    {
        var companyId = _settings.Get<Guid?>("ActiveCompanyId");
        // A missing or empty company id returns before the counter moves, so IsLoading and the
        // current metrics stay as they were.
        if (!companyId.HasValue || companyId.Value == Guid.Empty)
        {
            StatusMessage = "No active company selected.";
            return;
        }

        // Example: load A takes 1, then a refresh starts load B, which takes 2. When A's
        // statistics arrive, 1 != 2, so A returns without clearing or adding rows, and its finally
        // leaves IsLoading for B.
        var version = ++_loadVersion;

        try
        {
            IsLoading = true;
            StatusMessage = "Computing business monitor KPIs...";

            var stats = await _client.Reports.GetStatisticsAsync(companyId.Value);
            if (version != _loadVersion) return;

            // The lists are cleared only after the statistics call succeeds, so a failure there
            // keeps the previous rows visible beside the error message.
            Metrics.Clear();
            TopCustomers.Clear();

            TotalVouchers = stats.TotalVouchers;
            TotalLedgers = stats.MasterStats.LedgersCount;
            TotalStockItems = stats.MasterStats.StockItemsCount;

            Metrics.Add(new KpiMetricDisplayItem("Operations", "Total Vouchers Recorded", TotalVouchers.ToString("N0"), "Across all categories"));
            Metrics.Add(new KpiMetricDisplayItem("Masters", "Active Ledgers", TotalLedgers.ToString("N0"), "Chart of accounts"));
            Metrics.Add(new KpiMetricDisplayItem("Masters", "Stock Items Mastered", TotalStockItems.ToString("N0"), "Inventory catalogue"));

            var cashBook = await _client.Reports.GetCashDaybookAsync(companyId.Value, AsOfDate);
            if (version != _loadVersion) return;

            CashInflow = cashBook.TotalReceipts;
            CashOutflow = cashBook.TotalPayments;
            NetCashBalance = cashBook.ClosingCash;

            // The rupee sign is fixed, while N2 follows the current culture; for example, 1234.5
            // shows as ₹1,234.50 where the culture uses comma grouping.
            Metrics.Add(new KpiMetricDisplayItem("Treasury", "Today Cash Receipts", $"₹{CashInflow:N2}", null));
            Metrics.Add(new KpiMetricDisplayItem("Treasury", "Today Cash Payments", $"₹{CashOutflow:N2}", null));
            Metrics.Add(new KpiMetricDisplayItem("Treasury", "Closing Cash-in-Hand", $"₹{NetCashBalance:N2}", null));

            // The ratio and top-customer calls each have their own catch. If one throws, its rows
            // are left out while the other sections and the "Updated at" status still appear.
            try
            {
                var ratios = await _client.Reports.GetRatioAnalysisAsync(companyId.Value, asOfDate: AsOfDate);
                if (version != _loadVersion) return;
                Metrics.Add(new KpiMetricDisplayItem("Ratios", "Current Ratio", $"{ratios.CurrentRatio:N2}", "Liquidity"));
                Metrics.Add(new KpiMetricDisplayItem("Ratios", "Quick Ratio", $"{ratios.QuickRatio:N2}", "Acid test"));
                Metrics.Add(new KpiMetricDisplayItem("Ratios", "Gross Margin %", $"{ratios.GrossProfitPercent:N2}%", "Profitability"));
                Metrics.Add(new KpiMetricDisplayItem("Ratios", "Net Margin %", $"{ratios.NetProfitPercent:N2}%", "Bottomline"));
            }
            catch { }

            try
            {
                // Asks for at most 8 customers and adds them in the order the API returns them.
                var topCust = await _client.Reports.GetTopCustomersAsync(companyId.Value, limit: 8);
                if (version != _loadVersion) return;
                foreach (var c in topCust.Items)
                {
                    TopCustomers.Add(new TopCustomerRowItem(c.Name, c.Amount, c.Count));
                }
            }
            catch { }

            StatusMessage = $"Updated at {DateTime.Now:T}.";
        }
        catch (Exception ex)
        {
            // Catches failures from the statistics or cash daybook calls. Rows added before the
            // failure remain in Metrics.
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            // Only the newest load clears IsLoading, so a superseded load cannot hide the
            // indicator while a newer one is still running.
            if (version == _loadVersion)
            {
                IsLoading = false;
            }
        }
    }

    [RelayCommand]
    public async Task ExportHtmlAsync()
    {
        // The four headers line up with the four values the row selector below yields for each
        // metric.
        var headers = new[] { "Category", "Metric", "Value", "Subtitle" };
        var footers = new List<(string, string)>
        {
            ("Total Vouchers", TotalVouchers.ToString()),
            ("Ledgers Count", TotalLedgers.ToString()),
            ("Stock Items", TotalStockItems.ToString()),
            ("Cash in Hand", $"₹{NetCashBalance:N2}")
        };

        // Exports whatever Metrics holds at this moment without reloading, so rows from a load
        // still in progress or one that failed partway go out as they are.
        var html = _exportService.GenerateHtml(
            "Executive Business Monitor & MIS",
            _settings.Get<string>("ActiveCompanyName") ?? string.Empty,
            $"As of {AsOfDate:dd-MMM-yyyy}",
            headers,
            Metrics,
            r => new object[] { r.Category, r.MetricName, r.Value, r.Subtitle ?? "" },
            footers);

        var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        // The timestamp goes down to the second, so exports made in different seconds get distinct
        // file names.
        var filename = Path.Combine(desktopPath, $"Business_Monitor_{DateTime.Now:yyyyMMdd_HHmmss}.html");
        await _exportService.SaveToFileAsync(filename, html);
        StatusMessage = $"Exported HTML to {filename}";
    }

    [RelayCommand]
    public void Close() => RequestClose?.Invoke();

    /// <summary>
    /// Returns true only for Escape, which tells the caller the key was consumed. Modifiers and
    /// inTextInput are not checked, so Escape also closes the screen while typing.
    /// </summary>
    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        if (key == Key.Escape)
        {
            Close();
            return true;
        }
        return false;
    }
}
