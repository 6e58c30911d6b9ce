/*
 * Backs a sync screen. It reads the current company's sync state, conflicts and recent logs from
 * the sync engine into bindable properties and collections, and exposes commands to run a sync
 * cycle, pause or resume, register the device, resolve the selected conflict or launch a separate
 * executable. Each state-changing command ends by awaiting LoadStateAsync, so counts, status text
 * and lists are rebuilt from the engine rather than patched locally. Across reloads it keeps only
 * _lastError, which SyncNowAsync writes and LoadStateAsync reads when choosing the status text.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Models;
using ElraTro.Desktop.Sync.Services;
using System.IO;
using System.Net.Http;
using System.Net;

namespace ElraTro.Desktop.App.ViewModels;

public partial class SyncCenterViewModel : ViewModelBase
{
    private readonly ISyncEngine _syncEngine;
    private readonly ISyncChangeStore _store;
    /// <summary>
    /// The resolver is asked only whether an entity may be auto-merged; every actual resolution
    /// goes through the engine.
    /// </summary>
    private readonly ISyncConflictResolver _conflictResolver;

    /// <summary>
    /// Passed with MachineNameText to RegisterDeviceAsync, the only command here that reads it.
    /// </summary>
    [ObservableProperty]
    private string _cloudBaseUrl = "https://sync.example";

    [ObservableProperty]
    private bool _isSyncEnabled = true;

    [ObservableProperty]
    private int _syncIntervalSeconds = 30;

    /// <summary>
    /// SyncNowAsync sets this to true before calling the engine, and the reload that follows
    /// replaces it with the engine's reported value.
    /// </summary>
    [ObservableProperty]
    private bool _isSyncing;

    [ObservableProperty]
    private string _syncStatusText = "Idle";

    [ObservableProperty]
    private string _lastSyncTimeText = "Never";

    [ObservableProperty]
    private int _pendingChangesCount;

    [ObservableProperty]
    private int _unresolvedConflictsCount;

    [ObservableProperty]
    private string _deviceIdText = string.Empty;

    [ObservableProperty]
    private string _machineNameText = Environment.MachineName;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _hasStatusMessage;

    /// <summary>
    /// Target of the three resolve commands; LoadStateAsync fills it with the first conflict only
    /// when it is null.
    /// </summary>
    [ObservableProperty]
    private SyncConflictItemViewModel? _selectedConflict;

    /// <summary>
    /// Both collections are cleared and refilled on every LoadStateAsync, so the view always shows
    /// the engine's latest lists.
    /// </summary>
    public ObservableCollection<SyncConflictItemViewModel> Conflicts { get; } = new();
    public ObservableCollection<SyncLogEntry> Logs { get; } = new();

    /// <summary>
    /// Raised by GoBack; what closing means is left to the subscriber.
    /// </summary>
    public event Action? RequestClose;

    /// <summary>
    /// Scopes the state, conflict, log, sync, pause and resume calls; registration and conflict
    /// resolution do not take it.
    /// </summary>
    public Guid CurrentCompanyId { get; set; } = Guid.Parse("00000000-0000-0000-0000-000000000001");

    public SyncCenterViewModel(
        ISyncEngine syncEngine,
        ISyncChangeStore store,
        ISyncConflictResolver conflictResolver)
    {
        // The constructor then starts LoadStateAsync without awaiting it; any failure inside is
        // caught there and reported through SetStatus.
        _syncEngine = syncEngine;
        _store = store;
        _conflictResolver = conflictResolver;
        // The "N" format gives 32 hex digits without hyphens, of which the first 8 are shown in
        // upper case, e.g. a Guid starting 3f2a9c1b- shows as 3F2A9C1B.
        DeviceIdText = _syncEngine.DeviceId.ToString("N").Substring(0, 8).ToUpperInvariant(); // truncate device id for clean view
        // Auto-loading on initialization
        _ = LoadStateAsync();
    }

    [RelayCommand]
    public async Task LoadStateAsync()
    {
        // One catch covers all three engine reads, so properties already assigned keep their new
        // values; a failure while reading logs leaves the counts and conflicts updated.
        try
        {
            var syncState = await _syncEngine.GetSyncStateAsync(CurrentCompanyId);
            PendingChangesCount = syncState.PendingPushCount;
            UnresolvedConflictsCount = syncState.UnresolvedConflictCount;
            IsSyncing = syncState.IsSyncing;

            // Human-readable status; a recorded sync failure is reported instead of "Connected".
            SyncStatusText = syncState.IsPaused ? "Paused"
                           : syncState.IsSyncing ? "Syncing..."
                           : _lastError is not null ? "Not connected - see the message below"
                           : syncState.LastSuccessUtc is null ? "Not synced yet"
                           : "Connected";
            // The status checks run in order: paused wins over syncing, then a recorded error,
            // then never synced. A paused engine with _lastError set still reads "Paused". "g" is
            // the culture's short date and time, and a null last success gives "Never".
            LastSyncTimeText = syncState.LastSuccessUtc?.ToLocalTime().ToString("g") ?? "Never";

            // Load conflicts
            var conflicts = await _syncEngine.GetConflictsAsync(CurrentCompanyId);
            // Each record is wrapped in an item, with its detection time turned into local "g"
            // text and its conflict type into the enum name.
            Conflicts.Clear();
            foreach (var c in conflicts)
            {
                Conflicts.Add(new SyncConflictItemViewModel
                {
                    Id = c.Id,
                    EntityName = c.EntityName,
                    EntityId = c.EntityId,
                    DetectedAtText = c.DetectedAtUtc.ToLocalTime().ToString("g"),
                    ConflictType = c.ConflictType.ToString(),
                    LocalPayloadJson = c.LocalPayloadJson,
                    RemotePayloadJson = c.RemotePayloadJson
                });
            }

            if (Conflicts.Count > 0 && SelectedConflict == null)
            {
                SelectedConflict = Conflicts[0];
            }

            // Load logs
            var logs = await _syncEngine.GetRecentLogsAsync(CurrentCompanyId);
            // Entries are added in the order the engine returns them.
            Logs.Clear();
            foreach (var l in logs)
            {
                Logs.Add(l);
            }
        }
        catch (Exception ex)
        {
            // Load errors only change the status message and leave _lastError as it was.
            SetStatus($"Error loading sync state: {ex.Message}", isError: true);
        }
    }

    [RelayCommand]
    public async Task SyncNowAsync()
    {
        IsSyncing = true;
        SyncStatusText = "Syncing now...";
        try
        {
            var ok = await _syncEngine.RunSyncCycleAsync(CurrentCompanyId);
            // Success clears the stored failure so the reload can report Connected again. A false
            // result from the engine is shown as paused.
            _lastError = null;
            SetStatus(ok ? "Sync cycle completed successfully." : "Sync is currently paused.", isError: false);
        }
        catch (Exception ex)
        {
            // Capture the reason, so the next reload reports the failure instead of "Not synced yet".
            _lastError = Explain(ex);
            // Explain matches HttpRequestException and TaskCanceledException as an unreachable
            // server, then ApiException with 401, 403 or 404, then any other ApiException with its
            // numeric code, and falls back to the raw message. The specific status arms must stay
            // above the general ApiException arm or they would never match.
            SetStatus(_lastError, isError: true);
        }
        finally
        {
            // Runs on failure too, so IsSyncing and the status text come back from the engine.
            // With _lastError set, the text becomes the not-connected line unless the engine
            // reports paused or syncing.
            await LoadStateAsync();
        }
    }

    [RelayCommand]
    public async Task PauseOneHourAsync()
    {
        // The one-hour length is handed to the engine, and the reload shows "Paused" when the
        // engine reports IsPaused.
        await _syncEngine.PauseSyncAsync(CurrentCompanyId, TimeSpan.FromHours(1));
        SetStatus("Sync paused for 1 hour.", isError: false);
        await LoadStateAsync();
    }

    [RelayCommand]
    public async Task ResumeSyncAsync()
    {
        await _syncEngine.ResumeSyncAsync(CurrentCompanyId);
        SetStatus("Sync resumed.", isError: false);
        await LoadStateAsync();
    }

    [RelayCommand]
    public async Task RegisterDeviceAsync()
    {
        try
        {
            // The engine receives the typed URL and machine name, the returned label is shown, and
            // the state is reloaded only when registration succeeds.
            var reg = await _syncEngine.RegisterDeviceAsync(CloudBaseUrl, MachineNameText);
            SetStatus($"Device registered successfully: {reg.DeviceLabel}", isError: false);
            await LoadStateAsync();
        }
        catch (Exception ex)
        {
            SetStatus($"Registration error: {ex.Message}", isError: true);
        }
    }

    [RelayCommand]
    public async Task ResolveKeepMineAsync()
    {
        // Each resolve command does nothing without a selection; the note string goes to the
        // engine with the chosen resolution.
        if (SelectedConflict == null) return;
        await _syncEngine.ResolveConflictAsync(SelectedConflict.Id, SyncResolution.KeepLocal, "Kept local version");
        SetStatus($"Resolved conflict for {SelectedConflict.EntityName} using local version.", isError: false);
        await LoadStateAsync();
    }

    [RelayCommand]
    public async Task ResolveKeepRemoteAsync()
    {
        if (SelectedConflict == null) return;
        await _syncEngine.ResolveConflictAsync(SelectedConflict.Id, SyncResolution.KeepRemote, "Kept remote cloud version");
        SetStatus($"Resolved conflict for {SelectedConflict.EntityName} using cloud version.", isError: false);
        await LoadStateAsync();
    }

    [RelayCommand]
    public async Task ResolveAutoMergeAsync()
    {
        if (SelectedConflict == null) return;
        // When the resolver refuses, nothing is sent to the engine and the selection stays as it
        // is.
        if (!_conflictResolver.CanAutoMerge(SelectedConflict.EntityName))
        {
            SetStatus($"Cannot auto-merge {SelectedConflict.EntityName}: vouchers require whole-document manual choice.", isError: true);
            return;
        }
        await _syncEngine.ResolveConflictAsync(SelectedConflict.Id, SyncResolution.Merge, "Auto-merged non-conflicting fields");
        SetStatus($"Auto-merged fields for {SelectedConflict.EntityName}.", isError: false);
        await LoadStateAsync();
    }

    [RelayCommand]
    public void LaunchStandaloneSyncCenter()
    {
        try
        {
            // Looks beside the running app first, then four directories up in a sibling project's
            // build output. UseShellExecute lets the shell start the file.
            var exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElraTro.Desktop.SyncCenter.exe");
            if (!File.Exists(exePath))
            {
                exePath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "ElraTro.Desktop.SyncCenter", "bin", "Debug", "net8.0", "ElraTro.Desktop.SyncCenter.exe"));
            }

            if (File.Exists(exePath))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true
                });
                SetStatus("Launched standalone Sync Centre (RPOS 7 companion).", isError: false);
            }
            else
            {
                SetStatus($"Sync Centre executable not found at: {exePath}", isError: true);
            }
        }
        catch (Exception ex)
        {
            SetStatus($"Failed to launch Sync Centre: {ex.Message}", isError: true);
        }
    }

    [RelayCommand]
    public void GoBack()
    {
        // With no subscriber this does nothing.
        RequestClose?.Invoke();
    }

    // Most recent sync failure, captured so LoadState doesn't erase the reason on every reload.
    private string? _lastError;

    /// <summary>Turns a sync exception into a message a non-IT user can act on.</summary>
    public static string Explain(Exception ex) => ex switch
    {
        HttpRequestException or TaskCanceledException =>
            "Sync failed: the server is not reachable. Check that the server PC (or the internet connection) is on, then click Sync now.",

        ApiException { StatusCode: HttpStatusCode.Unauthorized } =>
            "Sync failed: the server did not accept your sign-in (401 Unauthorized). Your session has ended - it expired, the server was restarted with a new security key, or this user signed in on another PC. To reconnect: Log Out (Ctrl+Shift+L), sign in again as the owner, open this screen and click Sync now.",

        ApiException { StatusCode: HttpStatusCode.Forbidden } =>
            "Sync failed: the server refused this user (403 Forbidden). Only the owner can sync - sign in as the owner and try again.",

        ApiException { StatusCode: HttpStatusCode.NotFound } =>
            "Sync failed: the server has no cloud sync service at this address (404). Update ElraTro on the server, or check the server address.",

        ApiException apiEx =>
            $"Sync failed: the server answered {(int)apiEx.StatusCode} {apiEx.StatusCode}. {ex.Message}",

        _ => $"Sync failed: {ex.Message}"
    };

    /// <summary>
    /// Each call replaces the text, with a warning or check mark chosen by isError; nothing in this
    /// class sets HasStatusMessage back to false.
    /// </summary>
    private void SetStatus(string msg, bool isError = false)
    {
        StatusMessage = (isError ? "⚠️ " : "✅ ") + msg;
        HasStatusMessage = true;
    }
}
