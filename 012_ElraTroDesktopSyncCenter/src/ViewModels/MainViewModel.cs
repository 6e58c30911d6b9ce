using System.Collections.ObjectModel;
using System.Net.Http;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Core.Sync;
using ElraTro.Desktop.SyncCenter.Services;
using ElraTro.Licensing;
using Microsoft.Win32;

namespace ElraTro.Desktop.SyncCenter.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // What the Connection tab shows when the latest attempt FAILED (blank while connected).
    [ObservableProperty] private HqAuthProblem? _connectionProblem;

    [ObservableProperty] private bool _isReconnectOpen;
    [ObservableProperty] private string _connectionTestText = string.Empty;

    private SyncCenterDatabase _store;
    private ErpDatabase _erp;
    private SyncEngine _engine;
    private SyncCenterSettings _settings;
    /// <summary>
    /// Allows one sync cycle at a time; the initial count of 1 with a maximum of 1 makes it a
    /// mutex.
    /// </summary>
    private readonly SemaphoreSlim _cycleGate = new(1, 1);
    private CancellationTokenSource? _loopCts;
    private RestoreVerificationResult? _shownRestoreResult;

    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _branchText = string.Empty;
    [ObservableProperty] private string _hqText = string.Empty;
    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property (StatusText, LastSyncText,
    /// ...) that raises PropertyChanged; bindings use the property, so assigning the field directly
    /// skips change notification.
    /// </summary>
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string _lastSyncText = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isReady;
    [ObservableProperty] private bool _isEnrolled;
    [ObservableProperty] private bool _hasCredential;
    [ObservableProperty] private string? _bannerText;
    [ObservableProperty] private bool _bannerIsError;
    [ObservableProperty] private int _selectedTab;
    [ObservableProperty] private string _databaseText = string.Empty;
    [ObservableProperty] private PackageRow? _selectedPackage;
    [ObservableProperty] private string _packagePreviewSummary = string.Empty;
    [ObservableProperty] private string _mastersTabHeader = string.Empty;
    [ObservableProperty] private bool _showImportedPackages;
    [ObservableProperty] private string _packagesListText = string.Empty;
    [ObservableProperty] private TransferRow? _selectedTransfer;
    [ObservableProperty] private string _vouchersTabHeader = string.Empty;
    [ObservableProperty] private bool _showImportedTransfers;
    [ObservableProperty] private string _transfersListText = string.Empty;
    [ObservableProperty] private string _outboxText = string.Empty;
    /// <summary>
    /// Null means no start point has been picked.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? _backfillFrom;
    [ObservableProperty] private CompanyOption? _selectedCompany;
    [ObservableProperty] private string _enrollHqUrl = string.Empty;
    [ObservableProperty] private string _enrollHqCompanyId = string.Empty;
    [ObservableProperty] private string _enrollBranchCode = string.Empty;
    [ObservableProperty] private string _enrollCode = string.Empty;
    [ObservableProperty] private bool _sendExistingOnEnroll;
    [ObservableProperty] private string _enrollmentText = string.Empty;
    [ObservableProperty] private bool _startWithWindows;
    /// <summary>
    /// Nullable decimal so an empty numeric field can be held as null; a null here means no
    /// interval was entered.
    /// </summary>
    [ObservableProperty] private decimal? _intervalSeconds;

    public ObservableCollection<string> ConnectionSteps { get; } = [];

    /// <summary>True when connecting failed with a rejection - the box with one-click fixes shows.</summary>
    public bool HasConnectionProblem => ConnectionProblem is not null;

    public string ConnectionProblemTitle => ConnectionProblem?.Title ?? string.Empty;

    public string ConnectionProblemReason => ConnectionProblem?.Reason ?? string.Empty;

    /// <summary>
    /// Empty when HQ gave no message, so HasConnectionProblemHqSaid hides the line instead of
    /// showing a bare "HQ said:".
    /// </summary>
    public string ConnectionProblemHqSaid => ConnectionProblem?.HqMessage is { Length: > 0 } m ? $"HQ said: {m}" : string.Empty;

    public bool HasConnectionProblemHqSaid => ConnectionProblemHqSaid.Length > 0;

    /// <summary>True when the failed attempt has a one-click fix; false means code to correct.</summary>
    public bool ConnectionNeedsReconnect => ConnectionProblem is { Fix: not HqAuthFix.CheckAddress };

    // What the page shows while the branch is properly connected: just a confirmation, the
    // details and the controls. The four connection fields and the connect button appear only
    // when reconnecting is wanted - otherwise connected customers trip over them by mistake.
    public bool ShowEnrolForm => !IsEnrolled || IsReconnectOpen;

    public string EnrolFormTitle => IsEnrolled ? "Reconnect with a new code" : "Enrol this branch";

    public string EnrolButtonText => IsEnrolled ? "Reconnect" : "Enrol with HQ";

    public string EnrolFormHint => IsEnrolled
        ? "The HQ address, HQ company ID, branch code and company are filled in from this PC's current connection - change them only if HQ gave new ones. At HQ: web app > Branches > select this branch > Enrol device shows a new 6-digit code (valid 15 minutes). Vouchers not yet sent stay in the outbox and are sent after reconnecting."
        : "At HQ: web app > Branches > select the branch > Enrol device. It shows the HQ address, HQ company ID, branch code and a 6-digit code (valid 15 minutes). Enter them here.";

    /// <summary>
    /// ShowEnrolForm, EnrolFormTitle, EnrolButtonText and EnrolFormHint are computed from
    /// IsEnrolled and IsReconnectOpen, so a change to either must call this to refresh the view.
    /// </summary>
    private void RaiseEnrolForm()
    {
        OnPropertyChanged(nameof(ShowEnrolForm));
        OnPropertyChanged(nameof(EnrolFormTitle));
        OnPropertyChanged(nameof(EnrolButtonText));
        OnPropertyChanged(nameof(EnrolFormHint));
    }

    // HQ refused us (expired link, removed or blocked on HQ's side): own it instead of failing
    // forever. A plain sentence and a way out - no error codes, no jargon.
    private async Task OnHqRefusedAsync(HqAccessDeniedException ex, bool notify)
    {
        // Notify only when the kind of refusal changes, so a refusal repeated on every automatic
        // try raises one notification, not one per tick.
        var firstTime = ConnectionProblem?.Kind != ex.Problem.Kind;
        ConnectionProblem = ex.Problem;
        // Pushes the next automatic try out by the refused-retry spacing; AutomaticTryAllowed
        // checks this until ClearConnectionProblem resets it to MinValue.
        _nextAutomaticTryUtc = DateTimeOffset.UtcNow + RefusedRetryInterval;
        StatusText = $"Not connected - {ex.Problem.Title}";
        ShowBanner($"{ex.Problem.Summary}  (See Connection to HQ for the steps.)", isError: true);

        if (notify && firstTime)
        {
            Notify?.Invoke($"Sync stopped - {ex.Problem.Title}", ex.Problem.Reason);
        }

        await SaveErrorAsync($"{ex.Problem.Title}: {ex.Problem.Reason}");
    }

    private void ClearConnectionProblem()
    {
        ConnectionProblem = null;
        // a stale result from an earlier test must not sit under a green Connected
        ConnectionTestText = string.Empty;
        // MinValue makes AutomaticTryAllowed pass at once for the next cycle.
        _nextAutomaticTryUtc = DateTimeOffset.MinValue;
    }

    // A stored code HQ refused is not retried on every sync tick (that would just earn the same
    // refusal again each minute): one automatic try every few minutes. A clean reconnect or an
    // explicit "Test connection" goes through at once.
    private bool AutomaticTryAllowed()
        => ConnectionProblem is null || DateTimeOffset.UtcNow >= _nextAutomaticTryUtc;

    private DateTimeOffset _nextAutomaticTryUtc = DateTimeOffset.MinValue;

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        // Testing needs both a stored credential and an HQ address; without either there is
        // nothing to send, so the user is pointed at the enrol form instead of getting a network
        // error.
        if (!HasCredential || string.IsNullOrWhiteSpace(_settings.HqUrl))
        {
            ConnectionTestText = "This PC is not connected to HQ yet - enrol it below.";
            return;
        }

        IsBusy = true;
        ConnectionTestText = "Testing the connection to HQ...";
        try
        {
            // Own short timeout: asking "is this working?" must not hang on the sync limit.
            using var hq = new HqClient(_settings.HqUrl, _settings.HqCompanyId, _settings.CredentialId, _settings.UnprotectSecret(), TimeSpan.FromSeconds(30));
            await hq.TestAsync(_settings.BranchId);
            // Clearing the problem also resets the retry spacing to MinValue, so the sync cycle
            // started below is not held back by the earlier refusal.
            ClearConnectionProblem();
            ConnectionTestText = $"Connected: HQ accepted this PC as branch {_settings.BranchCode} ({DateTime.Now:dd-MM-yyyy HH:mm:ss}).";
            await _store.LogAsync("Info", "Connection test: HQ accepted this branch.");

            // HQ accepted us again: if the last cycle was refused (removed, or the link expired
            // on HQ's side) this brings the branch back at once instead of waiting out the
            // spacing.
            ShowBanner("HQ accepted this branch again. Syncing now...", isError: false);
            // IsBusy is dropped before the cycle runs because RunCycleAsync is started with fromUi
            // and may check or set IsBusy itself; the finally block sets it false again afterwards
            // either way.
            IsBusy = false;
            await RunCycleAsync(userInitiated: true);
        }
        catch (HqAccessDeniedException ex)
        {
            // notify is false because the user pressed the button and sees the result here; a
            // system notification would repeat it.
            await OnHqRefusedAsync(ex, notify: false);
            // Written after OnHqRefusedAsync so this test-specific sentence replaces whatever text
            // the refusal handling left in ConnectionTestText.
            ConnectionTestText = $"HQ still refuses this branch ({DateTime.Now:HH:mm:ss}): {ex.Problem.Title}.";
        }
        catch (Exception ex)
        {
            // The inner exception is tested because the socket error usually comes wrapped in an
            // HttpRequestException.
            var inner = Inner(ex);
            // A socket error, a cancelled task (the 30-second timeout) or an HttpRequestException
            // with no status code means no HTTP reply came back at all, so the message speaks of
            // reachability. Any reply with a status is shown with its own message instead.
            ConnectionTestText = inner is System.Net.Sockets.SocketException or TaskCanceledException
                                     || ex is HttpRequestException { StatusCode: null }
                ? $"HQ could not be reached at {_settings.HqUrl} (no internet, wrong address or HQ server down). Check the internet connection and that the HQ address opens in a browser."
                : $"Test failed: {inner.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenReconnect()
    {
        // Pre-fill what is already known: new 6-digit code only.
        EnrollHqUrl = _settings.HqUrl ?? string.Empty;
        // An empty Guid means no company ID is stored; showing it as zeros would look like a real
        // ID, so the field is left blank.
        EnrollHqCompanyId = _settings.HqCompanyId == Guid.Empty ? string.Empty : _settings.HqCompanyId.ToString();
        EnrollBranchCode = _settings.BranchCode ?? string.Empty;
        EnrollCode = string.Empty;

        // Prefer the company this PC is linked to, then whatever is already selected, then the
        // first in the list; the result is null only when Companies is empty.
        SelectedCompany = Companies.FirstOrDefault(c => c.Id == _settings.LocalCompanyId)
                          ?? SelectedCompany
                          ?? Companies.FirstOrDefault();
        // Reconnecting keeps the existing outbox, so resending existing vouchers is off by default
        // to avoid sending them twice.
        SendExistingOnEnroll = false;

        IsReconnectOpen = true;
        // Tab index 4 is the Connection tab; ShowConnectionTab uses the same number, so the two
        // must change together if tabs are reordered.
        SelectedTab = 4;
    }

    [RelayCommand]
    private void ShowConnectionTab() => SelectedTab = 4;

    [RelayCommand]
    private void CancelReconnect()
    {
        IsReconnectOpen = false;
        // The one-time code is cleared on cancel so a stale code is not reused when the form is
        // opened again.
        EnrollCode = string.Empty;
    }

    /// <summary>Copies the full diagnostic of the current connection failure to the clipboard.</summary>
    [RelayCommand]
    private void CopyProblemDetails()
    {
        // With no current failure there is nothing to report, so nothing is copied and the status
        // text is left as it was.
        if (ConnectionProblem is null) return;
        CopyRequested?.Invoke(ConnectionProblem.Details(
            _settings.BranchCode, _settings.CredentialId, _settings.HqUrl, Environment.MachineName, DateTimeOffset.Now));
        ConnectionTestText = "Details copied - paste them into a message to HQ.";
    }

    /// <summary>Put text on the clipboard - wired by the view.</summary>
    public event Action<string>? CopyRequested;

    /// <summary>Shown when sync stops - wired to a notification by the view.</summary>
    public event Action<string, string>? Notify;

    public bool HasBanner => !string.IsNullOrWhiteSpace(BannerText);

    public ObservableCollection<PackageRow> Packages { get; } = [];

    /// <summary>The drill-down under the selected package - each master with its pending add/update/skip counts.</summary>
    public ObservableCollection<BranoRel.Application.Features.BranchSync.Services.MasterImportPreviewRow> PackagePreview { get; } = [];

    public ObservableCollection<TransferRow> Transfers { get; } = [];

    public ObservableCollection<TransferLineRow> TransferLines { get; } = [];

    /// <summary>Transfers needing attention, for the Tally page's problem list.</summary>
    public ObservableCollection<OutboxProblemRow> OutboxProblems { get; } = [];

    public ObservableCollection<LogRow> Log { get; } = [];

    // ----- branch repair -----

    private BranchRecoveryService? _recovery;
    private RecoveryCheck? _recoveryCheck;

    public ObservableCollection<string> RecoveryFacts { get; } = [];

    public ObservableCollection<string> RecoveryNotes { get; } = [];

    public ObservableCollection<string> RecoveryResults { get; } = [];

    [ObservableProperty] private string? _recoveryStatus;
    /// <summary>
    /// Braced placeholder text, shown as the starting reason until replaced.
    /// </summary>
    [ObservableProperty] private string? _recoveryReason;
    /// <summary>
    /// Starts empty, so no confirmation code is entered until the user types one.
    /// </summary>
    [ObservableProperty] private string _recoveryConfirmCode = string.Empty;

    [ObservableProperty] private bool _recoveryUnderstood;

    [ObservableProperty] private string _recoveryProgress = string.Empty;
    [ObservableProperty] private bool _isRecoveryBusy;

    [ObservableProperty] private bool _canRebuild;
    [ObservableProperty] private bool _canSwitch;
    [ObservableProperty] private bool _canUndoSwitch;
    /// <summary>
    /// Fields marked [ObservableProperty] get a public property generated by CommunityToolkit.Mvvm
    /// that raises PropertyChanged on each change, so the UI binds to the property, never the
    /// field.
    /// </summary>
    [ObservableProperty] private bool _canDiscard;
    [ObservableProperty] private bool _hasRecoveryCheck;
    [ObservableProperty] private bool _hasRecoveryResults;

    // ----- backup inside the branch -----

    private DataSafeService? _dataSafe;

    /// <summary>
    /// Allows one backup or restore operation on the data safe at a time.
    /// </summary>
    private readonly SemaphoreSlim _dataSafeGate = new(1, 1);
    /// <summary>
    /// Starts enabled with a 24-hour interval, so a schedule exists before any saved settings are
    /// read.
    /// </summary>
    [ObservableProperty] private bool _dataSafeEnabled;
    [ObservableProperty] private int _dataSafeIntervalHours;
    [ObservableProperty] private string _dataSafeLastText = string.Empty;
    [ObservableProperty] private bool _dataSafeLastOk = true;
    [ObservableProperty] private string _dataSafeNextText = string.Empty;
    [ObservableProperty] private string _dataSafeProgress = string.Empty;
    [ObservableProperty] private bool _dataSafeBusy;

    /// <summary>
    /// Null until a backup row is chosen; the initial restore text asks for a selection.
    /// </summary>
    [ObservableProperty] private DataSafeBackupRow? _selectedDataSafeBackup;
    [ObservableProperty] private string _dataSafeRestoreText = string.Empty;
    [ObservableProperty] private bool _canRestoreDataSafe;

    [ObservableProperty] private string _erpDatabaseText = string.Empty;

    [ObservableProperty] private bool _showSignInPassword;
    private int _following;
    private string _erpSignature = string.Empty;

    private readonly LicenseMonitor _license;
    [ObservableProperty] private string _licenseText = string.Empty;
    [ObservableProperty] private bool _licenseIsProblem;

    /// <summary>
    /// Index of the check tab, public so the view can switch to it by the same number.
    /// </summary>
    public const int CheckTabIndex = 6;

    [ObservableProperty] private bool _isOnHold;
    [ObservableProperty] private string _holdTitle = string.Empty;
    [ObservableProperty] private string _holdDetail = string.Empty;

    [ObservableProperty] private string _restoreProgress = string.Empty;
    [ObservableProperty] private string _restoreSummary = string.Empty;
    [ObservableProperty] private string? _restoreReportPath;
    [ObservableProperty] private bool _isRestoreBusy;
    [ObservableProperty] private bool _hasRestoreResult;

    [ObservableProperty] private string? _overrideEmail;
    [ObservableProperty] private string? _overridePassword;
    /// <summary>
    /// Prefilled so a support override always carries a reason even if the operator types none.
    /// </summary>
    [ObservableProperty] private string? _overrideReason;

    private bool _holdAnnounced;

    // ----- sign-in -----
    private const string LastOwnerKey = "LastOwnerSignIn";

    [ObservableProperty] private bool _isLocked;
    [ObservableProperty] private string _signInName = string.Empty;
    /// <summary>
    /// Kept in memory as plain text while the sign-in form is open.
    /// </summary>
    [ObservableProperty] private string _signInPassword = string.Empty;
    /// <summary>
    /// Null means no sign-in error to show; an empty string would still be a value.
    /// </summary>
    [ObservableProperty] private string? _signInError;
    [ObservableProperty] private bool _isSigningIn;
    [ObservableProperty] private string _signedInAs = string.Empty;

    private const string TallyUrlKey = "TallyUrl";
    /// <summary>Tally's own XML server listens on port 9000 of the PC it runs on.</summary>
    private const string DefaultTallyUrl = "http://localhost:9000";
    [ObservableProperty] private string _tallyUrl = DefaultTallyUrl;
    [ObservableProperty] private string _tallyStatus = "Not checked yet.";
    [ObservableProperty] private bool _tallyBusy;
    /// <summary>
    /// Allows one request to the accounting-software endpoint at a time.
    /// </summary>
    private readonly SemaphoreSlim _tallyGate = new(1, 1);

    [ObservableProperty] private bool _isConfirmingExit;

    public ObservableCollection<CompanyOption> Companies { get; } = [];
}
