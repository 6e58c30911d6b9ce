using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Hotkeys;
using ElraTro.Desktop.Core.Session;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Host;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The shell's state: its services, the screens it always holds, the back history, the discard
/// question, the exit countdown and the start of the embedded server.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ISettingsStore _settings;
    private readonly IElraTroClient _client;
    private readonly IEmbeddedHostManager _hostManager;
    private readonly IHotkeyMenuManager _hotkeyManager;
    private readonly IWorkingDateService _workingDate;

    /// <summary>Screens left behind, newest on top, with the route each was shown under.</summary>
    private readonly Stack<(ViewModelBase Content, string Route)> _navigationHistory = new();
    private readonly ConditionalWeakTable<VoucherEntryViewModel, PosBillingViewModel> _posReturn = new();
    private readonly ConditionalWeakTable<ViewModelBase, object> _returnable = new();
    private readonly ExitCountdown _exitCountdown = new();
    private readonly DispatcherTimer _clockTimer;

    private DatabaseSwitch? _databaseSwitch;
    private LicenseViewModel? _lockScreen;
    private AppLicenseService? _licenseService;
    private DailyBackupRunner? _dailyBackup;
    private Dictionary<ICommand, BranoRel.Domain.Enums.VoucherCategory>? _voucherCommands;
    private DispatcherTimer? _exitTimer;
    private CancellationTokenSource? _expiryTimer;
    private Action? _afterUnlock;
    private Action? _pendingDiscard;
    private Task? _hostStart;
    private string _routeOfContent = string.Empty;
    private bool _licenseGateActive;
    private bool _licenseChecked;
    private bool _watchingWizardSteps;
    private bool _pushPending;
    private bool _navigatingBack;
    private bool _leaving;
    private bool _refreshOnBack;
    private int _stockTicks;
    private int _menuFit = int.MaxValue;
    private int _lastAnnouncedUnread = -1;

    [ObservableProperty] private string _currentRoute = string.Empty;
    [ObservableProperty] private string _screenTitle = string.Empty;
    [ObservableProperty] private string _clockText = string.Empty;
    [ObservableProperty] private bool _isBackingUp;
    [ObservableProperty] private bool _canBackup;
    [ObservableProperty] private bool _backupOnExit;
    [ObservableProperty] private string? _exitMessage;
    [ObservableProperty] private DateTimeOffset? _workingDateEdit;
    [ObservableProperty] private bool _isWorkingDateBackdated;

    public MainWindowViewModel(
        IServiceProvider serviceProvider,
        ISettingsStore settings,
        IElraTroClient client,
        IEmbeddedHostManager hostManager,
        IHotkeyMenuManager hotkeyManager,
        IWorkingDateService workingDate)
    {
        _serviceProvider = serviceProvider;
        _settings = settings;
        _client = client;
        _hostManager = hostManager;
        _hotkeyManager = hotkeyManager;
        _workingDate = workingDate;

        Login = serviceProvider.GetRequiredService<LoginViewModel>();
        SetupWizard = serviceProvider.GetRequiredService<SetupWizardViewModel>();
        Home = serviceProvider.GetRequiredService<HomeWelcomeViewModel>();
        Dashboard = serviceProvider.GetRequiredService<DashboardHomeViewModel>();
        CompanySwitcher = serviceProvider.GetRequiredService<CompanySwitcherViewModel>();

        Login.LoginSucceeded += OnLoginSucceeded;
        Login.RequestLicense += NavigateToLicense;
        Login.RequestAppUpdate += NavigateToAppUpdate;
        Login.RequestRecovery += NavigateToAccessRecovery;
        Login.RequestReconfigure += () => OpenDatabaseChange(Login, "/login");
        Login.WaitUntilReady = WaitForHostAsync;
        CompanySwitcher.CompanySelected += OnCompanySelected;
        CompanySwitcher.CompanyDeleteRequested += OnCompanyDeleteRequested;
        CompanySwitcher.Guard = LeaveFormThen;
        Dashboard.OpenVoucherRequested += OnEditVoucher;
        Dashboard.OpenReportRequested += OnOpenReport;

        IsToolbarExpanded = settings.Get("ToolbarExpanded", true);
        ActiveCompanyName = settings.Get<string>("ActiveCompanyName") ?? "No company selected";
        UpdateWorkingDateText();
        BuildMainMenu();
        RegisterGatewayHotkeys();

        _clockTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, OnClockTick);
        _clockTimer.Start();

        // The embedded server starts at once; the sign-in screen waits for it.
        _hostStart = EnsureHostRunningAsync();
        CurrentRoute = "/login";
        CurrentContent = Login;
        _ = StartAsync();
    }

    /// <summary>The sign-in screen, kept for the whole session.</summary>
    public LoginViewModel Login { get; }

    /// <summary>The database setup wizard (first run and Change Database).</summary>
    public SetupWizardViewModel SetupWizard { get; }

    public HomeWelcomeViewModel Home { get; }

    public DashboardHomeViewModel Dashboard { get; }

    public CompanySwitcherViewModel CompanySwitcher { get; }

    /// <summary>A toast for the window: title, message, is-warning, click action.</summary>
    public event Action<string, string, bool, Action?>? Notify;

    /// <summary>Set once the user has confirmed leaving, so the window closes without asking again.</summary>
    public bool ExitConfirmed { get; set; }

    public bool IsOverlayOpen =>
        IsShortcutsOpen || IsAboutOpen || IsWorkingDateOpen || IsExitOpen || IsDiscardConfirmOpen || IsChangeDatabaseWarningOpen;

    /// <summary>On a branch whose masters come from HQ, the master screens say so.</summary>
    public bool ShowHqMastersBanner =>
        BranchMasters.FromHq && CurrentContent is LedgersViewModel or StockItemsViewModel or AccountGroupsViewModel
            or UnitsViewModel or AccountMasterHubViewModel or InventoryMasterHubViewModel;

    public bool IsExitCountdownRunning => _exitCountdown.IsRunning;

    public string ExitSkipCaption => _exitCountdown.IsRunning
        ? $"Backing up and closing in {_exitCountdown.SecondsLeft}s - Esc to stay"
        : "Skip backup & close";

    /// <summary>The gateway commands the dashboard lists; its keys are also hotkeys at Home.</summary>
    private IReadOnlyList<GatewayAction> Gateway => Dashboard.Gateway;

    /// <summary>Licence check, then the sign-in screen (or the licence screen when locked).</summary>
    private async Task StartAsync()
    {
        if (await LicenseLocksAtStartAsync())
        {
            return;
        }

        ShowSignInAfterUnlock();
    }

    /// <summary>Starts the embedded server with this PC's connection unless it already runs.</summary>
    private async Task EnsureHostRunningAsync()
    {
        if (_hostManager.IsRunning)
        {
            return;
        }

        try
        {
            await _hostManager.StartAsync(connectionString: ConnectionString);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError("The embedded server did not start: " + ex);
            Dispatcher.UIThread.Post(() => Notify?.Invoke("Server not started", ex.Message, true, null));
            throw;
        }
    }

    private async Task<bool> WaitForHostAsync()
    {
        try
        {
            await (_hostStart ??= EnsureHostRunningAsync());
            return true;
        }
        catch
        {
            _hostStart = null;
            return false;
        }
    }

    /// <summary>Signed in: the shell shows with the user's menu, and the company list opens.</summary>
    private void OnLoginSucceeded()
    {
        CurrentUserName = _settings.Get<string>("CurrentUserFullName")
            ?? _settings.Get<string>("CurrentUserEmail") ?? string.Empty;
        RefreshMenusForUser();
        _navigationHistory.Clear();
        IsShellVisible = true;
        _ = RecheckLicenseAfterSignInAsync();
        _ = CheckLicenseAsync();
        CompanySwitcher.LoadCompaniesAsync();
        CurrentRoute = "/companies";
        CurrentContent = CompanySwitcher;
    }

    [RelayCommand]
    public void OpenCompanySetupWizard()
    {
        var vm = OpenScreen<OnboardingWizardViewModel>("/settings/company-setup");
        vm.Completed += company =>
        {
            ActiveCompanyName = company.Name;
            CompanySwitcher.LoadCompaniesAsync();
            NavigateBack();
        };
        vm.Skipped += NavigateBack;
    }

    private MenuNode Item(string header, ICommand command, string? keys = null, object? param = null, string? tip = null) =>
        CreateMenuNode(header, command, keys, param, tip);

    /// <summary>Remembers the screen now showing so Back returns to it.</summary>
    private void PushCurrentToHistory()
    {
        if (CurrentContent is null || !IsShellVisible)
        {
            return;
        }

        if (_navigationHistory.Count == 0 || !ReferenceEquals(_navigationHistory.Peek().Content, CurrentContent))
        {
            _navigationHistory.Push((CurrentContent, CurrentRoute));
        }
    }

    /// <summary>Recover access, from the sign-in screen; closing it returns there with the recovered sign-in name.</summary>
    private void NavigateToAccessRecovery()
    {
        var vm = _serviceProvider.GetRequiredService<AccessRecoveryViewModel>();
        vm.Closed += email =>
        {
            if (email is not null) Login.Email = email;
            CurrentRoute = "/login";
            CurrentContent = Login;
        };
        CurrentRoute = "/recovery";
        CurrentContent = vm;
    }

    /// <summary>Back to the previous screen, or Home when there is none.</summary>
    [RelayCommand]
    public void NavigateBack()
    {
        if (_navigationHistory.Count == 0)
        {
            NavigateToHome();
            return;
        }

        var (content, route) = _navigationHistory.Pop();
        _navigatingBack = true;
        try
        {
            CurrentRoute = route;
            CurrentContent = content;
        }
        finally
        {
            _navigatingBack = false;
        }
    }

    /// <summary>A voucher editor closed: back to the counter that opened it, else Back.</summary>
    private void CloseVoucherScreen(VoucherEntryViewModel vm)
    {
        if (!ReferenceEquals(CurrentContent, vm))
        {
            return;
        }

        if (!ReturnToPosCounter())
        {
            NavigateBack();
        }
    }

    /// <summary>
    /// Enter closes an open side panel of the screen; true when one was closed. The screens with
    /// panels (POS billing) close them in their own key handling, so nothing is left open here.
    /// </summary>
    private static bool CloseOpenPanel(ViewModelBase content) => false;

    private static string UnsavedText(ViewModelBase screen) =>
        (screen as IUnsavedChanges)?.UnsavedChangesText ?? "The form on screen has data that is not saved. Discard it?";

    /// <summary>Shows the discard question; <paramref name="onDiscard"/> runs when the user discards.</summary>
    private void AskDiscard(string text, Action onDiscard)
    {
        _pendingDiscard = onDiscard;
        DiscardConfirmText = text;
        IsDiscardConfirmOpen = true;
    }

    /// <summary>Runs <paramref name="then"/> once the current form may be left (asks first when it has unsaved work).</summary>
    private void LeaveFormThen(Action then)
    {
        if (CurrentContent is IUnsavedChanges { HasUnsavedChanges: true } unsaved)
        {
            AskDiscard(UnsavedText(CurrentContent), () =>
            {
                unsaved.DiscardChanges();
                then();
            });
            return;
        }

        then();
    }

    [RelayCommand]
    public void KeepEditing()
    {
        _pendingDiscard = null;
        IsDiscardConfirmOpen = false;
    }

    [RelayCommand]
    public void ConfirmDiscard()
    {
        var discard = _pendingDiscard;
        _pendingDiscard = null;
        IsDiscardConfirmOpen = false;
        discard?.Invoke();
    }

    /// <summary>The letterhead (company and user in the header) follows the names.</summary>
    private Task RefreshLetterheadAsync()
    {
        OnPropertyChanged(nameof(ActiveCompanyName));
        OnPropertyChanged(nameof(CurrentUserName));
        return Task.CompletedTask;
    }

    private void StopExitCountdown()
    {
        _exitTimer?.Stop();
        _exitCountdown.Stop();
        OnPropertyChanged(nameof(ExitSkipCaption));
        OnPropertyChanged(nameof(IsExitCountdownRunning));
    }

    private void OnExitTimerTick(object? sender, EventArgs e)
    {
        if (!_exitCountdown.Tick())
        {
            OnPropertyChanged(nameof(ExitSkipCaption));
            return;
        }

        _exitTimer?.Stop();
        _ = ExitWithBackup();
    }

    /// <summary>Seconds before the exit dialog backs up and closes by itself.</summary>
    private sealed class ExitCountdown
    {
        private const int Seconds = 10;

        public int SecondsLeft { get; private set; }

        public bool IsRunning { get; private set; }

        /// <summary>Starts unless the screen has unsaved work (then the dialog waits for the user).</summary>
        public bool Start(bool hasUnsavedWork)
        {
            IsRunning = !hasUnsavedWork;
            SecondsLeft = Seconds;
            return IsRunning;
        }

        public void Stop() => IsRunning = false;

        /// <summary>One second less; true when the time is up.</summary>
        public bool Tick()
        {
            if (!IsRunning)
            {
                return false;
            }

            SecondsLeft--;
            if (SecondsLeft > 0)
            {
                return false;
            }

            IsRunning = false;
            return true;
        }
    }
}
