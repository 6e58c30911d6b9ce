/*
 * Loads a company's market-sync settings, recent sync logs and an endpoint reference list from the
 * server as loose JSON, maps them onto bindable properties, and writes edited settings back. Every
 * server call goes through the ErpApi helpers on the client's shared HttpClient, under a route
 * built from the stored ActiveCompanyId. LoadAsync fills the configuration first, then the logs,
 * then the endpoint list. SaveAsync validates, sends a PUT and then reloads. Each server command
 * toggles IsLoading around its work and turns exceptions into readable text in ErrorMessage or
 * TestResult.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// MarketConnect integration — Version 1: the eight data settings and Sync Now.
/// </summary>
public partial class MarketConnectViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    [ObservableProperty] private int _selectedTab;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;

    // Connection
    [ObservableProperty] private string _marketApiUrl = string.Empty;
    /// <summary>
    /// Held as null rather than empty when the server returns no key, and sent back as null when
    /// left blank.
    /// </summary>
    [ObservableProperty] private string? _marketApiKey;
    [ObservableProperty] private string _inboundApiKey = string.Empty;
    [ObservableProperty] private bool _autoSyncEnabled;
    /// <summary>
    /// Decimal for the bound editor, but SaveAsync casts it to int, so a fraction is dropped: 15.7
    /// is sent as 15.
    /// </summary>
    [ObservableProperty] private decimal _syncIntervalMinutes = 15;
    [ObservableProperty] private string _lastSyncText = "Never synced.";
    [ObservableProperty] private string? _testResult;

    /// <summary>
    /// ConfigField must equal the JSON property LoadAsync reads for the module, and Key must equal
    /// the key ConfigBody asks Module for. A mismatched Key silently saves that module as disabled.
    /// </summary>
    public ObservableCollection<MarketModule> Modules { get; } =
    [
        new() { Key = "Customers", ConfigField = "syncCustomersEnabled",
                Title = "1. Customer Master (Sundry Debtors)",
                Description = "Customers created or edited here go to MarketConnect." },
        new() { Key = "SalesmenTargets", ConfigField = "syncSalesmenAndTargetsEnabled",
                Title = "2. Salesmen & Targets",
                Description = "Field executives and their monthly targets." },
        new() { Key = "SalesOrders", ConfigField = "syncSalesOrdersEnabled",
                Title = "3. Sales Orders",
                Description = "Orders booked in MarketConnect arrive here as Sales Orders." },
        new() { Key = "SalesInvoices", ConfigField = "syncSalesInvoicesEnabled",
                Title = "4. Sales (Invoices)",
                Description = "Posted sales bills are sent to MarketConnect." },
        new() { Key = "LoyaltyPoints", ConfigField = "syncPointsEnabled",
                Title = "5. Reward Points & Loyalty",
                Description = "Customer point balances." },
        new() { Key = "Items", ConfigField = "syncItemMasterEnabled",
                Title = "6. Item Master (Products)",
                Description = "Products, units and GST rates." },
        new() { Key = "PriceLists", ConfigField = "syncPriceListsEnabled",
                Title = "7. Price Lists & Slabs",
                Description = "Price lists and their slab rates." },
        new() { Key = "DispatchTracking", ConfigField = "syncItemDispatchTrackEnabled",
                Title = "8. Item Dispatch Tracking",
                Description = "Delivery / dispatch status of orders." },
    ];

    public ObservableCollection<MarketSyncLogRow> Logs { get; } = [];
    public ObservableCollection<MarketEndpointRow> Endpoints { get; } = [];

    // Reference — where the API lives and which header is needed.
    [ObservableProperty] private string _apiBaseUrl = string.Empty;
    [ObservableProperty] private string _requiredHeader = string.Empty;

    public MarketConnectViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    /// <summary>
    /// Read on every access, so a company switch applies to the next call. A missing setting gives
    /// Guid.Empty, which the commands treat as "no company selected".
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;
    private string Base => $"api/v1/companies/{CompanyId}/market-sync";
    private HttpClient Http => _client.HttpClient;

    /// <summary>
    /// Raised by Close. The hosting view decides what closing means.
    /// </summary>
    public event Action? RequestClose;

    /// <summary>
    /// Initial load; it inherits LoadAsync's no-company check.
    /// </summary>
    public async Task InitializeAsync() => await LoadAsync();

    // ---------- Load ----------
    private static string S(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// True only for a JSON true literal. A string "true", null or a missing property all read as
    /// false.
    /// </summary>
    private static bool B(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Missing or non-numeric values read as 0. A fractional or out-of-range number makes GetInt32
    /// throw, which the calling command's catch reports.
    /// </summary>
    private static int I(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt32() : 0;

    /// <summary>
    /// RoundtripKind keeps a trailing Z or offset, so a UTC timestamp is converted to local time
    /// before formatting. Unparseable text is shown as received, and null as "".
    /// </summary>
    private static string When(string? iso) =>
        DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? d.ToLocalTime().ToString("dd-MMM-yyyy HH:mm") : iso ?? "";

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Stops before any request so no call is built with an empty company route.
        if (CompanyId == Guid.Empty)
        {
            ErrorMessage = "Select a company first (Companies > Companies).";
            return;
        }
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var c = await ErpApi.GetAsync<JsonElement>(Http, $"{Base}/config");
            MarketApiUrl = S(c, "marketApiUrl");

            var key = S(c, "marketApiKey");
            // An empty key from the server becomes null, so the field shows nothing rather than an
            // empty string.
            MarketApiKey = key.Length > 0 ? key : null;

            InboundApiKey = S(c, "inboundApiKey");
            AutoSyncEnabled = B(c, "autoSyncEnabled");
            // A missing interval reads as 0 and is raised to 1, keeping the loaded value inside
            // SaveAsync's 1 to 1440 range.
            SyncIntervalMinutes = Math.Max(1, I(c, "syncIntervalMinutes"));

            // Any module whose flag is absent from the response comes up disabled.
            foreach (var m in Modules)
                m.Enabled = B(c, m.ConfigField);

            var last = S(c, "lastSyncTime");
            // With status "Success" and no error this reads "Last sync <local time> - Success". An
            // error message adds it in brackets, as "- Failed (timeout)".
            LastSyncText = string.IsNullOrEmpty(last)
                ? "Never synced."
                : $"Last sync {When(last)} - {S(c, "lastSyncStatus")}{(S(c, "lastErrorMessage").Length > 0 ? " (" + S(c, "lastErrorMessage") + ")" : "")}";

            // A failure while loading logs reaches the catch below and sets ErrorMessage. Link
            // failures are absorbed inside LoadLinksAsync. "Loaded." is set only when both finish.
            await LoadLogsAsync();
            await LoadLinksAsync();
            StatusMessage = "Loaded.";
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    private async Task LoadLogsAsync()
    {
        // The server is asked for at most 100 rows.
        var arr = await ErpApi.GetAsync<JsonElement>(Http, $"{Base}/logs?limit=100");
        // Cleared before the shape check, so a non-array response leaves the log list empty rather
        // than stale.
        Logs.Clear();
        if (arr.ValueKind == JsonValueKind.Array)
            foreach (var r in arr.EnumerateArray())
                Logs.Add(new MarketSyncLogRow(
                    When(S(r, "startTime")), S(r, "syncModule"), S(r, "direction"), S(r, "triggerType"),
                    S(r, "status"), I(r, "recordsProcessed"), I(r, "recordsSucceeded"), I(r, "recordsFailed"),
                    S(r, "errorMessage").Length > 0 ? S(r, "errorMessage") : null));
    }

    private async Task LoadLinksAsync()
    {
        // Every module-to-module integration point — the single place that
        // shows where the software sends data and where it expects to be sent to.
        try
        {
            var l = await ErpApi.GetAsync<JsonElement>(Http, $"{Base}/api-links");
            ApiBaseUrl = S(l, "baseUrl");
            RequiredHeader = S(l, "requiredHeader");
            Endpoints.Clear();
            // A response that is not a JSON object makes TryGetProperty throw. The surrounding
            // catch absorbs that like any other failure, leaving whatever was already filled.
            if (l.TryGetProperty("endpoints", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var e in arr.EnumerateArray())
                    Endpoints.Add(new MarketEndpointRow(
                        I(e, "stepNumber"), S(e, "moduleName"), S(e, "direction"),
                        S(e, "httpMethod"),
                        S(e, "fullUrl").Length > 0 ? S(e, "fullUrl") : S(e, "relativeUrl"),
                        S(e, "authRequirement"), S(e, "description")));
        }
        catch { /* links list is non-fatal */ }
    }

    // ---------- Save ----------
    private object ConfigBody() => new
    {
        marketApiUrl = MarketApiUrl.Trim(),
        marketApiKey = string.IsNullOrWhiteSpace(MarketApiKey) ? null : MarketApiKey.Trim(),
        inboundApiKey = string.IsNullOrWhiteSpace(InboundApiKey) ? null : InboundApiKey.Trim(),
        autoSyncEnabled = AutoSyncEnabled,
        syncIntervalMinutes = (int)SyncIntervalMinutes,
        syncCustomersEnabled = Module("Customers"),
        syncSalesmenAndTargetsEnabled = Module("SalesmenTargets"),
        syncSalesOrdersEnabled = Module("SalesOrders"),
        syncSalesInvoicesEnabled = Module("SalesInvoices"),
        syncPointsEnabled = Module("LoyaltyPoints"),
        syncItemMasterEnabled = Module("Items"),
        syncPriceListsEnabled = Module("PriceLists"),
        syncItemDispatchTrackEnabled = Module("DispatchTracking"),
    };

    /// <summary>
    /// Looks the module up by Key. An unknown key yields false.
    /// </summary>
    private bool Module(string key) => Modules.FirstOrDefault(m => m.Key == key)?.Enabled ?? false;

    [RelayCommand]
    public async Task SaveAsync()
    {
        if (CompanyId == Guid.Empty) return;
        // A blank address is allowed and saved as empty. Only a non-blank one must parse as an
        // absolute URI.
        if (!string.IsNullOrWhiteSpace(MarketApiUrl)
            && !Uri.TryCreate(MarketApiUrl.Trim(), UriKind.Absolute, out _))
        {
            ErrorMessage = "The MarketConnect address must be a full URL, e.g. https://market.yourdomain.com";
            return;
        }
        // Both checks run before IsLoading is set, so an invalid form never shows the busy state
        // or reaches the server.
        if (SyncIntervalMinutes < 1 || SyncIntervalMinutes > 1440)
        {
            ErrorMessage = "Sync interval must be between 1 and 1440 minutes.";
            return;
        }
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // The body's property names mirror those LoadAsync reads, so saved values come back in
            // the same fields.
            await ErpApi.PutAsync(Http, $"{Base}/config", ConfigBody());
            StatusMessage = "MarketConnect settings saved.";
            // Reloading shows what the server actually stored rather than the local edits.
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    public async Task TestConnectionAsync()
    {
        if (CompanyId == Guid.Empty) return;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Sends the values currently on screen, so the address and key can be tried before
            // saving.
            var r = await ErpApi.PostAsync<JsonElement>(Http, $"{Base}/test-connection", new
            {
                companyId = CompanyId,
                marketApiUrl = string.IsNullOrWhiteSpace(MarketApiUrl) ? null : MarketApiUrl.Trim(),
                marketApiKey = string.IsNullOrWhiteSpace(MarketApiKey) ? null : MarketApiKey.Trim(),
            });
            // success true, message "OK" and latencyMs 120 give "✔ Connected. OK (120 ms)". A
            // latency of 0 or a missing latency omits the bracket.
            TestResult = (B(r, "success") ? "✔ Connected. " : "✖ Not connected. ") + S(r, "message")
                         + (I(r, "latencyMs") > 0 ? $" ({I(r, "latencyMs")} ms)" : "");
        }
        catch (Exception ex) { TestResult = "✖ " + ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    public async Task SyncNowAsync(string? module)
    {
        if (CompanyId == Guid.Empty) return;
        // A null or blank parameter requests a sync of every module under the name "All".
        var which = string.IsNullOrWhiteSpace(module) ? "All" : module;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var r = await ErpApi.PostAsync<JsonElement>(Http,
                $"{Base}/sync-now?module={Uri.EscapeDataString(which)}", null);
            var status = S(r, "status");
            // For Customers with status "Success", 8 of 10 succeeded, 2 failed and no message,
            // this reads "Customers: Success - 8 of 10 records, 2 failed."
            StatusMessage = $"{(which == "All" ? "Full sync" : which)}: {status} - {I(r, "recordsSucceeded")} of {I(r, "recordsProcessed")} records"
                            + (I(r, "recordsFailed") > 0 ? $", {I(r, "recordsFailed")} failed" : "")
                            + (S(r, "message").Length > 0 ? ". " + S(r, "message") : ".");
            // Only the logs are refreshed, so LastSyncText keeps the value from the last full
            // load.
            await LoadLogsAsync();
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    public void GenerateInboundKey() =>
        InboundApiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    [RelayCommand]
    public void Close() => RequestClose?.Invoke();
}
