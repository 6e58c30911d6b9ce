/*
 * Backs a multi-tab desktop screen that moves accounting data between the ERP server and a Tally
 * installation: sync setup and licence, masters and voucher XML import, parity audits, reconcile
 * issues, export and logs. Almost every command follows the same path. It sets IsLoading and a
 * progress StatusMessage, resolves the active company through GetCompanyId, calls the
 * IElraTroClient API, and copies the returned DTO into observable properties or clears and refills
 * a collection. It catches any exception into StatusMessage and clears IsLoading in finally. Two
 * flows share state across calls: the voucher parity audit stores the audited GUIDs and extras
 * that the cancel command later consumes, and the issue commands stage a voucher action that a
 * separate confirm call performs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Core.Sync;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Application.Features.TallyImport.Queries;

namespace ElraTro.Desktop.App.ViewModels;

public partial class TallyImportViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    /// <summary>
    /// Index of the active tab. Nothing in this class reads or writes it, so it only carries tab
    /// state between the view and whoever sets it.
    /// </summary>
    [ObservableProperty] private int _selectedTabIndex;

    /// <summary>
    /// Set to true at the start of each server command and reset in its finally block, so it
    /// returns to false even when the command fails. ConfirmPendingVoucherActionAsync also reads it
    /// to refuse a second confirm while a call is still running.
    /// </summary>
    [ObservableProperty] private bool _isLoading;
    /// <summary>
    /// Single status line shared by every command. Each command overwrites it with progress, then
    /// with a result or error message, so it only shows the most recent outcome.
    /// </summary>
    [ObservableProperty] private string _statusMessage = "Ready.";

    // ----- Setup (Configuration & License) -----
    [ObservableProperty] private string _tallyServerUrl = "http://localhost:9009";
    /// <summary>
    /// The setup fields below hold defaults until LoadConfigurationAsync replaces them with the
    /// server's values. Where the server returns null for a text field, that method writes back the
    /// same default shown here.
    /// </summary>
    [ObservableProperty] private string _tallyCompanyName = string.Empty;
    [ObservableProperty] private bool _autoSyncEnabled = true;
    [ObservableProperty] private bool _autoExportEnabled = true;
    [ObservableProperty] private int _syncIntervalMinutes = 15;
    [ObservableProperty] private string _hotFolderPath = string.Empty;
    [ObservableProperty] private bool _syncMastersEnabled = true;
    [ObservableProperty] private bool _syncVouchersEnabled = true;
    [ObservableProperty] private bool _exportMastersEnabled = true;
    [ObservableProperty] private bool _exportVouchersEnabled = true;
    /// <summary>
    /// Sent to the server as plain text. This class does not check it against a fixed set of
    /// values.
    /// </summary>
    [ObservableProperty] private string _syncScheduleType = "Interval";
    [ObservableProperty] private string _dailySyncTime = "23:00";
    [ObservableProperty] private bool _businessHoursOnly;
    [ObservableProperty] private string _businessHoursStartTime = "09:00";
    [ObservableProperty] private string _businessHoursEndTime = "20:00";

    /// <summary>
    /// License fields are filled only by LoadLicenseStatusAsync. If that call fails, only
    /// LicenseMessage changes and the others keep their defaults or earlier values.
    /// </summary>
    [ObservableProperty] private bool _licenseIsValid;
    [ObservableProperty] private string _licenseStatusText = "Unknown";
    [ObservableProperty] private string _licenseTier = "Standard";
    [ObservableProperty] private string _licenseMessage = string.Empty;

    /// <summary>
    /// Connection fields show the result of the last TestConnectionAsync run, not the state of the
    /// saved configuration.
    /// </summary>
    [ObservableProperty] private bool _connectionIsConnected;
    [ObservableProperty] private string _connectionActiveCompany = string.Empty;
    [ObservableProperty] private string _connectionVersion = string.Empty;
    [ObservableProperty] private string _connectionStatusText = "Not Tested";

    /// <summary>
    /// When true, the duplicate scan only reports and does not cancel anything. It starts as true,
    /// so the first scan is a report only.
    /// </summary>
    [ObservableProperty] private bool _duplicateDryRun = true;
    [ObservableProperty] private string _duplicateCleanupSummary = string.Empty;

    // ----- Import / Masters -----
    [ObservableProperty] private string _mastersXmlPathOrContent = string.Empty;
    /// <summary>
    /// Passed as ledgerOnly both to the masters import and to the masters parity audit, so one
    /// checkbox controls both calls.
    /// </summary>
    [ObservableProperty] private bool _mastersLedgerOnly;
    /// <summary>
    /// The masters counters are overwritten, not added to, on each ImportMastersAsync, so they only
    /// describe the last import.
    /// </summary>
    [ObservableProperty] private int _mastersGroupsCreated;
    [ObservableProperty] private int _mastersGroupsSkipped;
    [ObservableProperty] private int _mastersGroupsHealed;
    [ObservableProperty] private int _mastersUnitsCreated;
    [ObservableProperty] private int _mastersUnitsSkipped;
    [ObservableProperty] private int _mastersLedgersCreated;
    [ObservableProperty] private int _mastersLedgersSkipped;
    [ObservableProperty] private int _mastersLedgersUpdated;
    [ObservableProperty] private int _mastersLedgersHealed;
    [ObservableProperty] private int _mastersStockItemsCreated;
    [ObservableProperty] private int _mastersStockItemsSkipped;
    [ObservableProperty] private int _mastersStockItemsUpdated;
    [ObservableProperty] private int _mastersBomsCreated;
    /// <summary>
    /// Read-only property whose collection instance never changes. Commands clear and refill it, so
    /// bindings stay attached to the same object.
    /// </summary>
    public ObservableCollection<string> MastersWarnings { get; } = new();

    [ObservableProperty] private string _vouchersXmlPathOrContent = string.Empty;
    [ObservableProperty] private bool _vouchersLedgerOnly;
    /// <summary>
    /// The analysis fields are filled only by AnalyzeVouchersAsync. That call only reads the file
    /// and does not import vouchers.
    /// </summary>
    [ObservableProperty] private int _analysisTotalVouchers;
    [ObservableProperty] private System.DateOnly? _analysisEarliestDate;
    [ObservableProperty] private System.DateOnly? _analysisLatestDate;
    [ObservableProperty] private int _analysisUniqueParties;
    [ObservableProperty] private int _analysisUniqueLedgers;
    [ObservableProperty] private int _analysisUniqueStockItems;
    public ObservableCollection<TallyVoucherCategorySummaryDto> AnalysisCategories { get; } = new();
    public ObservableCollection<TallyMonthlyTimelineDto> AnalysisTimeline { get; } = new();
    [ObservableProperty] private int _analysisMissingLedgersCount;
    public ObservableCollection<string> AnalysisMissingLedgers { get; } = new();
    [ObservableProperty] private int _analysisMissingStockItemsCount;
    public ObservableCollection<string> AnalysisMissingStockItems { get; } = new();
    /// <summary>
    /// Import result counters, replaced wholesale by each ImportVouchersAsync run.
    /// </summary>
    [ObservableProperty] private int _vouchersFound;
    [ObservableProperty] private int _vouchersCreated;
    [ObservableProperty] private int _vouchersAlreadyImported;
    [ObservableProperty] private int _vouchersRejected;
    [ObservableProperty] private int _vouchersIgnoredEmpty;
    [ObservableProperty] private decimal _vouchersDebitTotalFound;
    [ObservableProperty] private decimal _vouchersDebitTotalInErp;
    /// <summary>
    /// Starts as true, so no incomplete-batch state shows before the first import.
    /// </summary>
    [ObservableProperty] private bool _vouchersBatchComplete = true;
    [ObservableProperty] private string _vouchersIncompleteReason = string.Empty;
    public ObservableCollection<string> VouchersWarnings { get; } = new();
    public ObservableCollection<TallySkippedVoucherDetailDto> VouchersSkippedDetails { get; } = new();

    // Parity / Audit
    [ObservableProperty] private System.Nullable<System.DateOnly> _parityMinDate;
    [ObservableProperty] private System.Nullable<System.DateOnly> _parityMaxDate;
    [ObservableProperty] private int _parityLiveVouchersCount;
    /// <summary>
    /// Default audit window runs from 1 April of the current UTC year to today's UTC date.
    /// FetchErpVoucherRangeAsync can replace either end with the server's range.
    /// </summary>
    [ObservableProperty] private System.DateOnly _auditFromDate = new System.DateOnly(System.DateTime.UtcNow.Year, 4, 1);
    [ObservableProperty] private System.DateOnly _auditToDate = System.DateOnly.FromDateTime(System.DateTime.UtcNow);
    /// <summary>
    /// Passed to AuditMastersAsync. When false the masters audit is requested as a report with no
    /// removals applied.
    /// </summary>
    [ObservableProperty] private bool _auditApplyMasterRemovals;
    public ObservableCollection<TallyMasterAuditRowDto> MastersAuditRows { get; } = new();
    public ObservableCollection<TallyOpeningMismatchDto> OpeningMismatches { get; } = new();
    public ObservableCollection<TallyClosingMismatchDto> ClosingMismatches { get; } = new();
    public ObservableCollection<TallyStockOpeningMismatchDto> StockOpeningMismatches { get; } = new();
    /// <summary>
    /// Vouchers found by the last voucher parity audit that the server reported as extras.
    /// CancelExtrasNotInTallyAsync takes its voucher ids from here.
    /// </summary>
    public ObservableCollection<TallyErpExtraDto> ParityVoucherExtras { get; } = new();

    // Reconcile issues (Issues tab)
    [ObservableProperty] private int _issuesTotalCount;
    [ObservableProperty] private int _issuesOpenCount;
    /// <summary>
    /// An empty or whitespace value is sent as "Open" by LoadSyncIssuesAsync, so clearing the
    /// filter does not list every status.
    /// </summary>
    [ObservableProperty] private string _issuesFilterStatus = "Open";
    [ObservableProperty] private string _issuesSearchQuery = string.Empty;
    [ObservableProperty] private TallySyncIssueRow? _selectedIssue;
    /// <summary>
    /// NotifyPropertyChangedFor makes every change here also raise a change for
    /// HasPendingVoucherAction, keeping the confirm panel's visibility in step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingVoucherAction))]
    private string? _pendingVoucherAction;
    [ObservableProperty] private string _pendingVoucherActionText = string.Empty;
    [ObservableProperty] private string _voucherActionNote = string.Empty;
    /// <summary>
    /// Holds one bullet line per failed item from the last issue action. An empty value hides the
    /// failure list through HasIssueActionFailures.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasIssueActionFailures))]
    private string _issueActionFailures = string.Empty;
    /// <summary>
    /// Issue ids staged by AskVoucherAction and waiting for confirmation. It is replaced with a new
    /// empty list on cancel or confirm, so a later confirm cannot reuse old ids.
    /// </summary>
    private List<Guid> _pendingVoucherIssueIds = new();

    /// <summary>
    /// Each server issue is wrapped in a TallySyncIssueRow, whose IsSelected tick state is what
    /// TargetIssueRows reads.
    /// </summary>
    public ObservableCollection<TallySyncIssueRow> IssuesList { get; } = new();

    // ----- Export -----
    [ObservableProperty] private string _exportType = "All";
    [ObservableProperty] private System.DateTime? _exportFromDate;
    [ObservableProperty] private System.DateTime? _exportToDate;
    [ObservableProperty] private bool _exportWithoutInventory;
    [ObservableProperty] private bool _exportIncludeImported;

    /// <summary>
    /// Export summary counts, filled only by LoadExportSummaryAsync.
    /// </summary>
    [ObservableProperty] private int _exportSummaryTotalVouchers;
    [ObservableProperty] private int _exportSummaryPostedEnteredInErp;
    [ObservableProperty] private int _exportSummaryPostedImportedFromTally;
    [ObservableProperty] private int _exportSummaryCancelled;

    /// <summary>
    /// Set by GenerateExportXmlAsync. The preview is cut to 2000 characters, while the status
    /// message reports the full length.
    /// </summary>
    [ObservableProperty] private string _generatedXmlFileName = string.Empty;
    [ObservableProperty] private string _generatedXmlPreview = string.Empty;
    [ObservableProperty] private string _pushOutcomeMessage = string.Empty;

    // ----- Logs & Reports -----
    [ObservableProperty] private TallySyncLogDto? _selectedLog;
    [ObservableProperty] private string _summaryReportText = string.Empty;
    public ObservableCollection<TallySyncLogDto> LogsList { get; } = new();

    /// <summary>
    /// Voucher GUIDs taken from the XML of the last voucher parity audit.
    /// CancelExtrasNotInTallyAsync refuses to run while this list is empty and sends it to the
    /// server so vouchers still present in Tally are not cancelled.
    /// </summary>
    private List<string> _auditedTallyGuids = new();

    /// <summary>
    /// Keeps the API client and settings store. No server call happens here; callers must await
    /// InitializeAsync to load data.
    /// </summary>
    public TallyImportViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    /// <summary>
    /// Loads configuration first, then license status. Each step handles its own exceptions, so a
    /// failed configuration load does not stop the license check.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadConfigurationAsync();
        await LoadLicenseStatusAsync();
    }

    // The connector-download link comes back as a typed contract.
    private sealed record ConnectorDownloadLink(string Path);

    /// <summary>
    /// Re-entry guard for connector downloads. While true, a second download request returns at
    /// once without calling the server.
    /// </summary>
    [ObservableProperty] private bool _isPreparingConnector;

    // The sync agent is downloaded from the server rather than shipped with each desktop-app build.
    [RelayCommand]
    public Task DownloadTrayAppAsync() =>
        DownloadConnectorAsync(
            "tray",
            "PelleNex-TallySync-Tray.zip is downloading in your browser. Unzip it and run PelleNex-TallySync-Tray.exe for a System Tray app with live logs.");

    /// <summary>
    /// Same flow as the tray download, but asks for the "sync" kind and shows that package's
    /// unzip-and-run message.
    /// </summary>
    [RelayCommand]
    public Task DownloadBackgroundAgentAsync() =>
        DownloadConnectorAsync(
            "sync",
            "PelleNex-TallySync.zip is downloading in your browser. Unzip it and run PelleNex-TallySync.exe on the PC where Tally is open.");

    /// <summary>
    /// Asks the server for a download path for the given kind, builds an absolute URL under the
    /// company's tally-sync route, and opens it in the default browser. The done text is only shown
    /// when no exception was thrown along the way.
    /// </summary>
    private async Task DownloadConnectorAsync(string kind, string done)
    {
        // Prevents overlapping downloads. The flag is set before the first await and cleared in
        // finally, so it is released even on failure.
        if (IsPreparingConnector) return;
        IsPreparingConnector = true;
        try
        {
            // Throws when no company is active. The catch below turns that into the status
            // message, so no server call is made.
            var companyId = GetCompanyId();
            var link = await ElraTro.Desktop.Client.ErpApi.PostAsync<ConnectorDownloadLink>(_client.HttpClient,
                $"api/v1/companies/{companyId}/tally-sync/connector-download-link?kind={kind}", new { });

            // The link path is relative to the company's tally-sync endpoint; a leading "/" is
            // trimmed so it is not resolved against the host root.
            var baseUri = _client.HttpClient.BaseAddress
                          ?? throw new System.InvalidOperationException("The server address is not set (File > Server Settings).");
            // The Uri(base, relative) constructor resolves the trimmed path against the client's
            // base address, the same way the HttpClient resolves its relative API routes.
            var url = new System.Uri(baseUri,
                $"api/v1/companies/{companyId}/tally-sync/{link.Path.TrimStart('/')}");
            // UseShellExecute hands the URL to the operating system, which opens it with the
            // default browser. The file itself is not downloaded by this process.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
            StatusMessage = done;
        }
        catch (Exception ex)
        {
            // Unlike the other commands, which show ex.Message, this one formats the error through
            // ErpApi.Friendly.
            StatusMessage = "Could not download the sync agent: " + ElraTro.Desktop.Client.ErpApi.Friendly(ex);
        }
        finally
        {
            IsPreparingConnector = false;
        }
    }

    /// <summary>
    /// Raised by Close. The view subscribes to it to close its window, and nothing happens when no
    /// handler is attached.
    /// </summary>
    public event Action? RequestClose;

    /// <summary>
    /// True while an action staged by AskVoucherAction is waiting for confirm or cancel.
    /// </summary>
    public bool HasPendingVoucherAction => PendingVoucherAction != null;

    /// <summary>
    /// Whitespace-only failure text counts as no failures, so the list is hidden.
    /// </summary>
    public bool HasIssueActionFailures => !string.IsNullOrWhiteSpace(IssueActionFailures);

    [RelayCommand]
    public void Close()
    {
        RequestClose?.Invoke();
    }

    // ---------------- HELPER METHODS ----------------

    private Guid GetCompanyId()
    {
        // Reads the active company from local settings. The default Guid.Empty means no company is
        // set, which the next check rejects.
        var companyId = _settings.Get<Guid>("ActiveCompanyId", default);
        if (companyId == Guid.Empty)
        {
            // Every server command calls this inside its try, so this exception shows up as that
            // command's status message, not as an unhandled crash.
            throw new InvalidOperationException("No active company selected in desktop settings.");
        }
        return companyId;
    }

    /// <summary>
    /// Collects voucher identifiers from raw XML bytes. It picks up both the text of GUID elements
    /// and the values of REMOTEID attributes, matching tag and attribute names case-insensitively.
    /// </summary>
    private static List<string> ExtractTallyGuids(byte[] xmlBytes)
    {
        string xmlText;
        // Decodes as UTF-8 unless a byte order mark names another encoding, because the final
        // argument enables byte order mark detection.
        using (var reader = new StreamReader(new MemoryStream(xmlBytes), Encoding.UTF8, true))
        {
            xmlText = reader.ReadToEnd();
        }
        // The case-insensitive set removes duplicates that differ only in letter case, and the
        // first spelling seen is the one kept. Example: "<GUID> ab-1 </GUID>" and REMOTEID="AB-1"
        // give one entry, "ab-1".
        var guids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The lazy group with \s* on both sides drops surrounding whitespace, so "<GUID>  x
        // </GUID>" yields "x". An element with no text inside does not match.
        foreach (Match m in Regex.Matches(xmlText, @"<GUID>\s*([^<]+?)\s*</GUID>", RegexOptions.IgnoreCase))
        {
            guids.Add(m.Groups[1].Value);
        }
        foreach (Match m in Regex.Matches(xmlText, @"REMOTEID=""([^""]+)""", RegexOptions.IgnoreCase))
        {
            guids.Add(m.Groups[1].Value);
        }
        // Items come out of a HashSet, so their order in the returned list is not guaranteed.
        return guids.ToList();
    }

    /// <summary>
    /// Accepts either a file path or pasted XML in one text box. The returned name is the file's
    /// own name for a path, and fallbackName otherwise.
    /// </summary>
    private static (byte[] Bytes, string FileName) ResolveXmlInput(string input, string fallbackName)
    {
        // Empty or whitespace input throws. Each caller's catch shows this text as its status
        // message.
        if (string.IsNullOrWhiteSpace(input))
        {
            throw new InvalidOperationException("Please provide a valid file path or XML content.");
        }

        var trimmed = input.Trim();
        // Only a path to an existing file is read from disk. Any other text, including a mistyped
        // path, falls through and is sent as XML content.
        if (File.Exists(trimmed))
        {
            var bytes = File.ReadAllBytes(trimmed);
            var name = Path.GetFileName(trimmed);
            return (bytes, name);
        }

        // Assume it's raw XML content
        var xmlBytes = System.Text.Encoding.UTF8.GetBytes(trimmed);
        return (xmlBytes, fallbackName);
    }

    // ---------------- COMMANDS ----------------

    [RelayCommand]
    public async Task LoadConfigurationAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Loading Tally sync configuration...";

            var companyId = GetCompanyId();
            var config = await _client.TallySync.GetConfigurationAsync(companyId);

            // Copies every configuration field from the server. Null text fields fall back to the
            // same defaults the fields start with, so the form never shows null.
            TallyServerUrl = config.TallyServerUrl;
            TallyCompanyName = config.TallyCompanyName ?? string.Empty;
            AutoSyncEnabled = config.AutoSyncEnabled;
            AutoExportEnabled = config.AutoExportEnabled;
            SyncIntervalMinutes = config.SyncIntervalMinutes;
            HotFolderPath = config.HotFolderPath ?? string.Empty;
            SyncMastersEnabled = config.SyncMastersEnabled;
            SyncVouchersEnabled = config.SyncVouchersEnabled;
            ExportMastersEnabled = config.ExportMastersEnabled;
            ExportVouchersEnabled = config.ExportVouchersEnabled;
            SyncScheduleType = config.SyncScheduleType;
            DailySyncTime = config.DailySyncTime ?? "23:00";
            BusinessHoursOnly = config.BusinessHoursOnly;
            BusinessHoursStartTime = config.BusinessHoursStartTime ?? "09:00";
            BusinessHoursEndTime = config.BusinessHoursEndTime ?? "20:00";

            StatusMessage = "Configuration loaded.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Config load error: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task SaveConfigurationAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Saving Tally sync configuration...";

            var companyId = GetCompanyId();
            // The sync method is derived from the hot-folder box: an empty or whitespace path
            // selects DirectHttp, and any other text selects HotFolder. Example: "C:\\Drop" gives
            // HotFolder, "" gives DirectHttp.
            var cmd = new UpdateTallySyncConfigurationDto(
                AutoSyncEnabled,
                string.IsNullOrWhiteSpace(HotFolderPath) ? BranoRel.Domain.Entities.Accounting.TallySyncMethod.DirectHttp : BranoRel.Domain.Entities.Accounting.TallySyncMethod.HotFolder,
                TallyServerUrl,
                TallyCompanyName,
                SyncIntervalMinutes,
                HotFolderPath,
                SyncMastersEnabled,
                SyncVouchersEnabled,
                AutoExportEnabled,
                false, // ExportReceiptsEnabled (hidden in UI, retain default)
                ExportMastersEnabled,
                ExportVouchersEnabled,
                15, // ClosingCutoffHour (hidden in UI, retain default)
                100, // MaxVouchersPerLook (hidden in UI, retain default)
                SyncScheduleType,
                DailySyncTime,
                ExportWithoutInventory,
                BusinessHoursOnly,
                BusinessHoursStartTime,
                BusinessHoursEndTime);

            // Sends the whole form in one update. The fixed arguments above are always sent with
            // the same values, whatever the server held before.
            await _client.TallySync.UpdateConfigurationAsync(companyId, cmd);
            StatusMessage = "Tally sync configuration saved successfully.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Error saving configuration: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Does not touch IsLoading or StatusMessage, so it can run alongside configuration loading
    /// without hiding that command's progress.
    /// </summary>
    [RelayCommand]
    public async Task LoadLicenseStatusAsync()
    {
        try
        {
            var companyId = GetCompanyId();
            var license = await _client.TallySync.GetLicenseStatusAsync(companyId);

            LicenseIsValid = license.IsValid;
            LicenseStatusText = license.LicenseStatus;
            LicenseTier = license.LicenseTier;
            LicenseMessage = license.Message;
        }
        catch (Exception ex)
        {
            // Only the message is replaced on failure. LicenseIsValid and the other license fields
            // keep their earlier values.
            LicenseMessage = ex.Message;
        }
    }

    [RelayCommand]
    public async Task TestConnectionAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Testing connection to " + TallyServerUrl + "...";

            var companyId = GetCompanyId();
            // Tests the URL currently typed in the form, which may not be saved yet, so a working
            // test does not mean the stored configuration works.
            var result = await _client.TallySync.TestConnectionAsync(companyId, TallyServerUrl);

            ConnectionIsConnected = result.IsConnected;
            // The text fallbacks only apply to the separate fields. The connected status line
            // below inserts the raw values, which may be empty.
            ConnectionActiveCompany = result.ActiveCompanyName ?? "(None)";
            ConnectionVersion = result.TallyVersion ?? "Unknown";

            if (result.IsConnected)
            {
                ConnectionStatusText = $"Connected: {result.ActiveCompanyName} ({result.TallyVersion})";
                StatusMessage = "Tally connection succeeded.";
            }
            else
            {
                ConnectionStatusText = "Connection Failed: " + result.ErrorMessage;
                StatusMessage = "Tally connection failed: " + result.ErrorMessage;
            }
        }
        catch (Exception ex)
        {
            // An exception always marks the connection as down, even if an earlier test had
            // succeeded.
            ConnectionIsConnected = false;
            ConnectionStatusText = "Error: " + ex.Message;
            StatusMessage = "Connection test error: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task SyncNowAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Triggering manual Tally synchronization...";

            var companyId = GetCompanyId();
            // Always asks for a "Full" sync. The form's masters and vouchers toggles are not sent
            // with this call.
            var result = await _client.TallySync.SyncNowAsync(companyId, "Full");

            if (result.Success)
            {
                StatusMessage = $"Sync Complete: {result.MastersCreated} masters, {result.VouchersCreated} vouchers created.";
            }
            else
            {
                StatusMessage = "Sync Failed: " + result.ErrorMessage;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Sync error: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task EnableSyncAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Updating sync enabled state...";

            var companyId = GetCompanyId();
            // Sends the desired enabled state and company name, then reads back AutoSyncEnabled
            // from the server's response. The checkbox then reflects what the server actually
            // stored, not just what the user clicked.
            var updated = await _client.TallySync.EnableSyncAsync(companyId, AutoSyncEnabled, TallyCompanyName);
            AutoSyncEnabled = updated.AutoSyncEnabled;
            StatusMessage = "Tally sync is now " + (AutoSyncEnabled ? "Enabled" : "Disabled") + ".";
        }
        catch (Exception ex)
        {
            StatusMessage = "Enable sync error: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task ScanDuplicateVouchersAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = DuplicateDryRun
                ? "Scanning for duplicate vouchers (Dry Run)..."
                : "Scanning and cancelling duplicate vouchers...";

            var companyId = GetCompanyId();
            // With DuplicateDryRun true the server is asked only to count duplicates. The
            // summary's Cancelled and DryRun fields show whether anything was changed.
            var res = await _client.TallySync.CleanupDuplicateVouchersAsync(companyId, DuplicateDryRun);

            DuplicateCleanupSummary = $"Scanned: {res.TotalVouchersScanned} | Duplicate Groups: {res.GroupsWithDuplicates} | Cancelled: {res.VouchersCancelled} (DryRun: {res.DryRun})";
            StatusMessage = $"Duplicate scan completed: {res.GroupsWithDuplicates} duplicate groups identified.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Duplicate cleanup error: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task ImportMastersAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Importing Tally masters XML...";

            var companyId = GetCompanyId();
            // Throws before any server call when the masters input is empty, and the catch reports
            // it.
            var (xmlBytes, fileName) = ResolveXmlInput(MastersXmlPathOrContent, "masters.xml");

            var result = await _client.TallyImport.ImportMastersAsync(companyId, xmlBytes, fileName, ledgerOnly: MastersLedgerOnly);

            MastersGroupsCreated = result.GroupsCreated;
            MastersGroupsSkipped = result.GroupsSkipped;
            MastersGroupsHealed = result.GroupsHealed;
            MastersUnitsCreated = result.UnitsCreated;
            MastersUnitsSkipped = result.UnitsSkipped;
            MastersLedgersCreated = result.LedgersCreated;
            MastersLedgersSkipped = result.LedgersSkipped;
            MastersLedgersUpdated = result.LedgersUpdated;
            MastersLedgersHealed = result.LedgersHealed;
            MastersStockItemsCreated = result.StockItemsCreated;
            MastersStockItemsSkipped = result.StockItemsSkipped;
            MastersStockItemsUpdated = result.StockItemsUpdated;
            MastersBomsCreated = result.BomsCreated;

            // Warnings are replaced, not added to, so the list only shows the latest import's
            // warnings.
            MastersWarnings.Clear();
            foreach (var w in result.Warnings) MastersWarnings.Add(w);

            StatusMessage = $"Masters imported successfully: {result.LedgersCreated} ledgers, {result.StockItemsCreated} items created.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Masters import failed: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task AnalyzeVouchersAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Analyzing Tally vouchers XML...";

            var companyId = GetCompanyId();
            // Reads the same input box as ImportVouchersAsync and RunVoucherParityAuditAsync, so
            // analysis, import and audit all work on the same XML.
            var (xmlBytes, fileName) = ResolveXmlInput(VouchersXmlPathOrContent, "vouchers.xml");

            var result = await _client.TallyImport.AnalyzeVouchersAsync(companyId, xmlBytes, fileName);

            AnalysisTotalVouchers = result.TotalVouchers;
            AnalysisEarliestDate = result.EarliestDate;
            AnalysisLatestDate = result.LatestDate;
            AnalysisUniqueParties = result.UniquePartyCount;
            AnalysisUniqueLedgers = result.UniqueLedgerCount;
            AnalysisUniqueStockItems = result.UniqueStockItemCount;

            // Each result list is cleared before refilling, so a shorter new result leaves no rows
            // from the previous analysis.
            AnalysisCategories.Clear();
            foreach (var cat in result.CategorySummaries) AnalysisCategories.Add(cat);

            AnalysisTimeline.Clear();
            foreach (var t in result.MonthlyTimeline) AnalysisTimeline.Add(t);

            AnalysisMissingLedgersCount = result.MissingLedgersCount;
            AnalysisMissingLedgers.Clear();
            foreach (var led in result.MissingLedgerNames) AnalysisMissingLedgers.Add(led);

            AnalysisMissingStockItemsCount = result.MissingStockItemsCount;
            AnalysisMissingStockItems.Clear();
            foreach (var item in result.MissingStockItemNames) AnalysisMissingStockItems.Add(item);

            StatusMessage = $"Analysis complete: {result.TotalVouchers} vouchers found ({result.MissingLedgersCount} missing ledgers).";
        }
        catch (Exception ex)
        {
            StatusMessage = "Voucher analysis failed: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task ImportVouchersAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Importing Tally vouchers XML...";

            var companyId = GetCompanyId();
            var (xmlBytes, fileName) = ResolveXmlInput(VouchersXmlPathOrContent, "vouchers.xml");

            // A plain import with no audit arguments. Compare RunVoucherParityAuditAsync, which
            // calls this same endpoint in report mode.
            var result = await _client.TallyImport.ImportVouchersAsync(companyId, xmlBytes, fileName, ledgerOnly: VouchersLedgerOnly);

            VouchersFound = result.VouchersFound;
            VouchersCreated = result.VouchersCreated;
            VouchersAlreadyImported = result.VouchersAlreadyImported;
            VouchersRejected = result.VouchersRejected;
            VouchersIgnoredEmpty = result.VouchersIgnoredEmpty;
            VouchersDebitTotalFound = result.DebitTotalFound;
            VouchersDebitTotalInErp = result.DebitTotalInErp;
            VouchersBatchComplete = result.BatchComplete;
            // A null reason becomes an empty string, so the reason text is blank when the batch is
            // complete.
            VouchersIncompleteReason = result.IncompleteReason ?? string.Empty;

            VouchersWarnings.Clear();
            foreach (var w in result.Warnings) VouchersWarnings.Add(w);

            VouchersSkippedDetails.Clear();
            // SkippedDetails may be null. The list is already cleared above, so a null leaves it
            // empty, not stale.
            if (result.SkippedDetails != null)
            {
                foreach (var item in result.SkippedDetails) VouchersSkippedDetails.Add(item);
            }

            StatusMessage = $"Vouchers imported: {result.VouchersCreated} created, {result.VouchersAlreadyImported} previously imported.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Voucher import failed: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task FetchErpVoucherRangeAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Fetching PelleNex live voucher range...";

            var companyId = GetCompanyId();
            var range = await _client.TallyImport.GetErpVoucherRangeAsync(companyId);

            ParityMinDate = range.MinDate;
            ParityMaxDate = range.MaxDate;
            ParityLiveVouchersCount = range.LiveVouchers;

            // Only non-null bounds move the audit window. A null bound from the server keeps the
            // date the user already had.
            if (range.MinDate.HasValue) AuditFromDate = range.MinDate.Value;
            if (range.MaxDate.HasValue) AuditToDate = range.MaxDate.Value;

            // A null bound formats as empty text in this message. For example, no vouchers at all
            // gives " to  (0 vouchers)".
            StatusMessage = $"PelleNex voucher range: {range.MinDate:yyyy-MM-dd} to {range.MaxDate:yyyy-MM-dd} ({range.LiveVouchers} vouchers).";
        }
        catch (Exception ex)
        {
            StatusMessage = "Error fetching voucher range: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task AuditMastersParityAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Auditing masters parity against Tally XML...";

            var companyId = GetCompanyId();
            var (xmlBytes, fileName) = ResolveXmlInput(MastersXmlPathOrContent, "masters.xml");

            // AuditApplyMasterRemovals decides whether the server only reports or also applies
            // removals. The masters ledger-only box is reused here.
            var result = await _client.TallyImport.AuditMastersAsync(companyId, xmlBytes, fileName, AuditApplyMasterRemovals, MastersLedgerOnly);

            MastersAuditRows.Clear();
            foreach (var row in result.Rows) MastersAuditRows.Add(row);

            OpeningMismatches.Clear();
            // Each mismatch section may be missing from the result. The collection is still
            // cleared, so a missing section shows as empty, not as the old rows.
            if (result.Opening?.Items != null)
                foreach (var item in result.Opening.Items) OpeningMismatches.Add(item);

            ClosingMismatches.Clear();
            if (result.Closing?.Items != null)
                foreach (var item in result.Closing.Items) ClosingMismatches.Add(item);

            StockOpeningMismatches.Clear();
            if (result.StockOpening?.Items != null)
                foreach (var item in result.StockOpening.Items) StockOpeningMismatches.Add(item);

            StatusMessage = $"Masters parity audit completed (Applied: {result.Applied}, Reliable: {result.Reliable}).";
        }
        catch (Exception ex)
        {
            StatusMessage = "Masters audit failed: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task RunVoucherParityAuditAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = $"Running voucher parity audit for {AuditFromDate:yyyy-MM-dd} to {AuditToDate:yyyy-MM-dd}...";

            var companyId = GetCompanyId();
            var (xmlBytes, fileName) = ResolveXmlInput(VouchersXmlPathOrContent, "vouchers.xml");

            // The parity audit goes through the voucher import call with mode "report" and the
            // audit date range. The vouchers are passed in for comparison against PelleNex's own
            // records.
            var result = await _client.TallyImport.ImportVouchersAsync(
                companyId, xmlBytes, fileName,
                auditFrom: AuditFromDate,
                auditTo: AuditToDate,
                audit: "report",
                ledgerOnly: VouchersLedgerOnly);

            // Taken from the exact bytes sent to the audit, so the later cancel protects the same
            // vouchers the audit compared. It only runs after the audit call succeeds; if that
            // call throws, the earlier GUID list and extras stay as they were.
            _auditedTallyGuids = ExtractTallyGuids(xmlBytes);

            ParityVoucherExtras.Clear();
            // Extras come only from the ErpAudit part of the result, and a missing part leaves the
            // list empty. The status line counts use 0 for the same case.
            if (result.ErpAudit?.Extras != null)
            {
                foreach (var extra in result.ErpAudit.Extras) ParityVoucherExtras.Add(extra);
            }

            StatusMessage = $"Parity report generated: {result.ErpAudit?.ExtraNotInTally ?? 0} not in Tally, {result.ErpAudit?.ExtraDuplicates ?? 0} duplicates.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Voucher parity audit failed: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Must follow a successful RunVoucherParityAuditAsync. It uses that run's extras and GUID
    /// list, and both guards return without a server call when either list is empty.
    /// </summary>
    [RelayCommand]
    public async Task CancelExtrasNotInTallyAsync()
    {
        try
        {
            if (ParityVoucherExtras.Count == 0)
            {
                StatusMessage = "No extra vouchers identified to cancel.";
                return;
            }

            if (_auditedTallyGuids.Count == 0)
            {
                StatusMessage = "Cannot cancel safely: the audited Tally XML carried no voucher GUIDs, " +
                                "so vouchers that still exist in Tally cannot be protected. Re-export the " +
                                "vouchers from Tally with GUIDs and run the parity audit again.";
                return;
            }

            IsLoading = true;
            StatusMessage = $"Cancelling {ParityVoucherExtras.Count} extra vouchers not found in Tally...";

            var companyId = GetCompanyId();
            // One voucher id per extra row, in list order. The server decides per id whether to
            // cancel it, protect it, or report a failure.
            var ids = ParityVoucherExtras.Select(e => e.VoucherId).ToList();

            // Send the Tally GUIDs so the server can protect any candidate that still exists in Tally.
            var result = await _client.TallyImport.CancelVouchersNotInTallyAsync(companyId,
                new TallyParityCancelRequest(ids, _auditedTallyGuids));

            StatusMessage = $"Cancellation applied: {result.Cancelled} cancelled, {result.ProtectedByTallyGuid} protected, {result.Failed} failed.";
            // The extras are cleared only after the server call returns, so a failed call leaves
            // them in place for another attempt.
            ParityVoucherExtras.Clear();
        }
        catch (Exception ex)
        {
            StatusMessage = "Error cancelling extras: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task LoadSyncIssuesAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Loading Tally reconcile issues...";

            var companyId = GetCompanyId();
            // Blank filter becomes "Open" and blank search becomes null, so whitespace in the
            // search box does not narrow the results.
            string? status = string.IsNullOrWhiteSpace(IssuesFilterStatus) ? "Open" : IssuesFilterStatus;
            string? search = string.IsNullOrWhiteSpace(IssuesSearchQuery) ? null : IssuesSearchQuery;

            var result = await _client.TallyImport.GetSyncIssuesAsync(companyId, status: status, search: search);

            IssuesList.Clear();
            // Rows are rebuilt from the server, so tick states and any SelectedIssue row object
            // from before the reload are not carried over to the new rows.
            foreach (var item in result.Items) IssuesList.Add(new TallySyncIssueRow(item));

            IssuesTotalCount = result.TotalCount;
            IssuesOpenCount = result.OpenCount;

            StatusMessage = $"Loaded {result.Items.Count} issues ({result.OpenCount} open).";
        }
        catch (Exception ex)
        {
            StatusMessage = "Error loading issues: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    // The issue actions work on the ticked rows. Nothing ticked? The action falls back to the
    // single selected row.
    [RelayCommand]
    public async Task ResolveSelectedIssueAsync()
    {
        // Resolve and Dismiss only target rows whose Status is exactly "Open"; other ticked rows
        // are silently left out.
        await UpdateIssuesAsync("Resolve", "marked resolved", i => i.Status == "Open");
    }

    [RelayCommand]
    public async Task DismissSelectedIssueAsync()
    {
        await UpdateIssuesAsync("Dismiss", "dismissed", i => i.Status == "Open");
    }

    [RelayCommand]
    public async Task ReopenSelectedIssueAsync()
    {
        // Reopen targets every row not in the "Open" status, which is the reverse of the filter
        // used by Resolve and Dismiss.
        await UpdateIssuesAsync("Reopen", "reopened", i => i.Status != "Open");
    }

    /// <summary>
    /// Ticked rows take priority. When none are ticked, the single SelectedIssue is used, and with
    /// neither the list is empty so callers can show a prompt.
    /// </summary>
    private List<TallySyncIssueRow> TargetIssueRows()
    {
        var picked = IssuesList.Where(r => r.IsSelected).ToList();
        if (picked.Count > 0) return picked;
        return SelectedIssue == null ? new List<TallySyncIssueRow>() : new List<TallySyncIssueRow> { SelectedIssue };
    }

    // Tick every voucher-level issue, then act on them in one go.
    [RelayCommand]
    public void SelectExtraVoucherIssues()
    {
        var any = false;
        foreach (var row in IssuesList)
        {
            // Sets every row's tick to CanActOnVoucher, so rows ticked earlier that cannot act on
            // a voucher are unticked as part of this step.
            row.IsSelected = row.CanActOnVoucher;
            any |= row.IsSelected;
        }
        StatusMessage = any
            ? $"{IssuesList.Count(r => r.IsSelected)} voucher(s) PelleNex has and Tally does not are ticked - choose Delete, Cancel or Keep."
            : "No open issue here is about a voucher PelleNex has and Tally does not.";
    }

    [RelayCommand]
    public void ClearIssueSelection()
    {
        // Clears only the ticks. SelectedIssue is left alone, so TargetIssueRows can still fall
        // back to it.
        foreach (var row in IssuesList) row.IsSelected = false;
    }

    // The three buttons only stage the chosen action and its note - nothing changes until the
    // pending action is confirmed, and it can still be cancelled.
    [RelayCommand]
    public void AskDeleteIssueVouchers() => AskVoucherAction("DeleteVoucher");

    [RelayCommand]
    public void AskCancelIssueVouchers() => AskVoucherAction("CancelVoucher");

    [RelayCommand]
    public void AskKeepIssueVouchers() => AskVoucherAction("KeepVoucher");

    /// <summary>
    /// Stages a voucher action. It filters the targets to rows that can run it, keeps one row per
    /// VoucherId, stores their issue ids and builds the confirm text. PendingVoucherAction is set
    /// last, so the confirm panel appears only once everything it shows is ready.
    /// </summary>
    private void AskVoucherAction(string action)
    {
        var targets = TargetIssueRows();
        if (targets.Count == 0)
        {
            StatusMessage = "Tick the issues (or select one) first.";
            return;
        }

        // Grouping by VoucherId keeps the first row for each voucher, so one voucher with two
        // issues is acted on once. Example: 5 ticked, 1 not runnable and 2 sharing a voucher gives
        // 3 runnable and a skipped count of 2.
        var runnable = targets
            .Where(r => r.CanRun(action))
            .GroupBy(r => r.Issue.VoucherId)
            .Select(g => g.First())
            .ToList();
        if (runnable.Count == 0)
        {
            StatusMessage = action == "CancelVoucher"
                ? "None of these can be cancelled - only open 'Not in Tally', 'Duplicate', 'Only in PelleNex' or 'Replaced in Tally' vouchers that are not already cancelled."
                : "None of these is a voucher PelleNex has and Tally does not. For type / amount differences open the voucher and correct it.";
            return;
        }

        _pendingVoucherIssueIds = runnable.Select(r => r.Id).ToList();
        // The skipped count covers both rows the action does not apply to and extra rows for a
        // voucher already included.
        var skipped = targets.Count - runnable.Count;
        PendingVoucherActionText = TallyIssueRules.ConfirmText(action, runnable.Count)
            + (skipped > 0 ? $"  ({skipped} ticked row(s) do not apply and are left as they are.)" : "");
        // The note is cleared on every new ask, so a note typed for an earlier staged action does
        // not carry over.
        VoucherActionNote = string.Empty;
        PendingVoucherAction = action;
    }

    [RelayCommand]
    public void CancelPendingVoucherAction()
    {
        // Clearing the action hides the confirm panel through HasPendingVoucherAction. The ids are
        // dropped so a later confirm does nothing.
        PendingVoucherAction = null;
        _pendingVoucherIssueIds = new List<Guid>();
    }

    [RelayCommand]
    public async Task ConfirmPendingVoucherActionAsync()
    {
        var action = PendingVoucherAction;
        // Returns when nothing is staged or another command is running, so a double click cannot
        // send the same action twice.
        if (action == null || _pendingVoucherIssueIds.Count == 0 || IsLoading) return;

        // The ids and note are captured, then the pending state is cleared before the await, so
        // the panel closes and a repeated confirm sees nothing to do.
        var ids = _pendingVoucherIssueIds;
        // A blank note is sent as null, and any other note is trimmed.
        var note = string.IsNullOrWhiteSpace(VoucherActionNote) ? null : VoucherActionNote.Trim();
        PendingVoucherAction = null;
        _pendingVoucherIssueIds = new List<Guid>();

        await RunIssueActionAsync(action, ids, note, "voucher(s) " + TallyIssueRules.ActionDone(action));
    }

    /// <summary>
    /// Runs Resolve, Dismiss or Reopen on the target rows that pass the applies filter. No note is
    /// sent with these actions.
    /// </summary>
    private async Task UpdateIssuesAsync(string action, string done, Func<TallySyncIssueRow, bool> applies)
    {
        var targets = TargetIssueRows().Where(applies).ToList();
        if (targets.Count == 0)
        {
            StatusMessage = action == "Reopen" ? "Select a resolved or dismissed issue to reopen." : "Select an open issue first.";
            return;
        }

        await RunIssueActionAsync(action, targets.Select(r => r.Id).ToList(), null, done);
    }

    /// <summary>
    /// Shared by the status and voucher actions. It sends the ids with the action and note in one
    /// request, lists per-item failures, then reloads the issue list.
    /// </summary>
    private async Task RunIssueActionAsync(string action, List<Guid> ids, string? note, string done)
    {
        try
        {
            IsLoading = true;
            // Cleared first, so failures from an earlier action do not stay on screen if this call
            // throws.
            IssueActionFailures = string.Empty;
            StatusMessage = "Updating Tally reconcile issues...";

            var companyId = GetCompanyId();
            var res = await _client.TallyImport.UpdateSyncIssuesAsync(companyId, new UpdateTallySyncIssuesRequest(ids, action, note));
            // Failures may be missing from the response; treat that as an empty list.
            var failures = res.Failures ?? Array.Empty<TallySyncIssueActionFailureDto>();
            // Each failure becomes a bullet line, prefixed with its voucher number when one is
            // present. Example: number "S-12" and reason "Locked" give "• S-12: Locked".
            IssueActionFailures = string.Join(
                Environment.NewLine,
                failures.Select(f => string.IsNullOrWhiteSpace(f.VoucherNumber)
                    ? "• " + f.Reason
                    : "• " + f.VoucherNumber + ": " + f.Reason));

            // The reload runs its own IsLoading and status cycle. The status line below is written
            // afterwards, so the action's outcome replaces the reload's "Loaded" message.
            await LoadSyncIssuesAsync();
            StatusMessage = $"{res.Updated} issue(s) {done}"
                + (failures.Count > 0 ? $"; {failures.Count} could not be done (see the list)." : ".");
        }
        catch (Exception ex)
        {
            StatusMessage = "Error updating issues: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task LoadExportSummaryAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Loading Tally export summary...";

            var companyId = GetCompanyId();
            var summary = await _client.TallySync.GetExportSummaryAsync(companyId);

            ExportSummaryTotalVouchers = summary.TotalVouchers;
            ExportSummaryPostedEnteredInErp = summary.PostedEnteredInErp;
            ExportSummaryPostedImportedFromTally = summary.PostedImportedFromTally;
            ExportSummaryCancelled = summary.Cancelled;

            StatusMessage = $"Export summary: {summary.PostedEnteredInErp} ERP vouchers ready to export.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Error loading export summary: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task GenerateExportXmlAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Generating Tally XML (" + ExportType + ")...";

            var companyId = GetCompanyId();
            // ExportType, the optional date range and both export checkboxes are sent as they are.
            // The server builds the XML and its file name.
            var result = await _client.TallySync.DownloadXmlAsync(companyId, ExportType, ExportFromDate, ExportToDate, ExportWithoutInventory, ExportIncludeImported);

            GeneratedXmlFileName = result.FileName;
            // Only the preview is cut, to the first 2000 characters plus a marker. The full
            // content stays in the result and is not kept by this class.
            GeneratedXmlPreview = result.XmlContent.Length > 2000
                ? result.XmlContent.Substring(0, 2000) + "\n... [TRUNCATED FOR PREVIEW] ..."
                : result.XmlContent;

            StatusMessage = $"XML Generated: {result.FileName} ({result.XmlContent.Length} chars).";
        }
        catch (Exception ex)
        {
            StatusMessage = "XML generation error: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task PushToTallyAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Pushing " + ExportType + " data to Tally server directly...";

            var companyId = GetCompanyId();
            // The fixed 15 and 100 match the values SaveConfigurationAsync sends for its hidden
            // settings. ExportIncludeImported is not part of this request.
            var req = new PushToTallyRequestDto(ExportType, ExportFromDate, ExportToDate, null, 15, 100, ExportWithoutInventory, null, null);
            var result = await _client.TallySync.ExportToTallyAsync(companyId, req);

            PushOutcomeMessage = $"Success: {result.Success} | Created: {result.Created} | Altered: {result.Altered} | Errors: {result.Errors}";
            // Created, Altered and Errors are shown in both outcomes. Only the wording of the
            // status line depends on Success.
            StatusMessage = result.Success
                ? $"Direct Tally export completed: {result.Created} created, {result.Altered} altered."
                : $"Direct Tally export had issues: {result.Errors} errors.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Push to Tally error: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task LoadLogsAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Loading Tally sync logs...";

            var companyId = GetCompanyId();
            // Asks for at most 100 logs. The list is cleared and refilled, so it never grows
            // across reloads.
            var logs = await _client.TallySync.GetLogsAsync(companyId, 100);

            LogsList.Clear();
            foreach (var log in logs)
            {
                LogsList.Add(log);
            }

            StatusMessage = $"Loaded {logs.Count} sync logs.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Error loading logs: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task LoadSummaryReportAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Loading Tally sync summary report...";

            var companyId = GetCompanyId();
            // SelectedLog?.Id passes null when no log is selected, leaving the choice of which
            // summary to return to the server.
            var report = await _client.TallySync.GetSummaryReportAsync(companyId, SelectedLog?.Id);

            SummaryReportText = report.FormattedSummaryText;
            StatusMessage = "Summary report loaded.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Error loading summary report: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }
}
