/*
 * Drives the main window's screen changes, licence and stock notices, the working date, database
 * backups and the exit dialog. Most navigation methods follow one pattern: some push the current
 * screen onto the history, then each sets CurrentRoute, resolves a view model from the service
 * provider, wires its close or request events back to methods such as NavigateBack or
 * NavigateToHome, starts its load without awaiting it, and assigns CurrentContent. Selecting a
 * company sets the active name and loads branch masters, then either opens the group home or goes
 * home and starts stock notices and voucher-master warm-up in the background. Exit goes from
 * RequestExit (dialog and optional countdown) to ConfirmExit, which waits for any running daily
 * backup, optionally backs up, then shuts down.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ElraTro.Desktop.Setup;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Licensing;
using BranoRel.Application.Features.Companies.Dtos;
using ElraTro.Desktop.Host;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.Views;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    // Quietly verify the license once, a few seconds on, and tell the user only when it
    // actually needs attention (expired, licence days running out, or out of trial entries).
    private async Task CheckLicenseAsync()
    {
        // The flag is set before the first await, so a second call made during the delay returns
        // at once; the check runs at most once per instance, because nothing here clears the flag.
        if (_licenseChecked)
        {
            return;
        }
        _licenseChecked = true;

        try
        {
            await Task.Delay(TimeSpan.FromSeconds(6));
            var license = _serviceProvider.GetRequiredService<AppLicenseService>();
            // Check runs on a thread-pool thread so a slow local check does not block the UI
            // thread.
            await Task.Run(license.Check);
            // A failed online refresh is swallowed, so license.Current keeps whatever the local
            // Check produced.
            try { await license.RefreshAsync(false); } catch { /* keep the local result */ }
            var result = license.Current;

            // The branches are tried in order, so a trial licence never gets the days-left notice.
            // For a paid licence, DaysLeft 15 gives "License ends in 15 day(s)", while 16 gives no
            // notice.
            if (!result.IsUsable)
            {
                Notify?.Invoke("License needs attention", result.Message + " Click to open License.", true, NavigateToLicense);
            }
            else if (result.License is { IsTrial: true })
            {
                NotifyTrialLimits();
            }
            else if (result.License is not null && result.DaysLeft is { } left && left <= 15)
            {
                Notify?.Invoke($"License ends in {left} day(s)", "Renew to keep using ElraTro without interruption.", true, NavigateToLicense);
            }
        }
        catch { /* never let the licence check affect the app */ }
    }

    [RelayCommand]
    public void NavigateToHelpSupport()
    {
        var vm = _serviceProvider.GetRequiredService<HelpSupportViewModel>();
        vm.ContactName = CurrentUserName ?? string.Empty;
        // Esc returns to whatever the user was doing - the licence / login screen included.
        var previous = CurrentContent;
        // The route and shell visibility are captured before CurrentRoute changes so the close
        // handler can restore them exactly.
        var previousRoute = CurrentRoute;
        var shellWasVisible = IsShellVisible;
        CurrentRoute = "/support";
        // Only a visit from the licence or login screen is restored; from anywhere else, closing
        // goes home, which also clears the navigation history. No history entry is pushed here.
        vm.RequestClose += () =>
        {
            if (previous is LicenseViewModel or LoginViewModel)
            {
                IsShellVisible = shellWasVisible;
                CurrentRoute = previousRoute;
                CurrentContent = previous;
                return;
            }
            NavigateToHome();
        };
        vm.LoadAsync();
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToLicense()
    {
        // Opened from the login screen, Esc should bring the user back there - while the
        // "License expired" lockdown keeps the shell to itself and sends them home.
        var wasAtLogin = !IsShellVisible || CurrentContent is LoginViewModel;

        CurrentRoute = "/license";
        var vm = _serviceProvider.GetRequiredService<LicenseViewModel>();
        // Support opened from the licence screen closes back to it, because the help handler sees
        // the previous content as a LicenseViewModel and restores it.
        vm.RequestSupport += NavigateToHelpSupport;
        vm.RequestClose += () =>
        {
            // wasAtLogin was captured before CurrentContent changed, so it reflects the screen the
            // licence view was opened from.
            if (wasAtLogin)
            {
                CurrentRoute = "/login";
                CurrentContent = Login;
            }
            else
            {
                NavigateToHome();
            }
        };
        vm.LoadAsync();
        CurrentContent = vm;
    }


    private void OnCompanyDeleteRequested(CompanyDto company)
    {
        ActiveCompanyName = company.Name;
        // NavigateToDataTools assigns CurrentContent synchronously, so the cast below normally
        // finds the data tools view; the null-conditional call does nothing if it does not.
        NavigateToDataTools();
        (CurrentContent as CompanyDataToolsViewModel)?.OpenTab(5);
    }

    private void OnCompanySelected(CompanyDto company)
    {
        ActiveCompanyName = company.Name;
        BranchMasters.LoadAsync(_client, company.Id);
        // A group company stops here, so it gets no stock notices and no voucher-master warm-up.
        if (OpenGroupHomeIfGroup(company))
        {
            return;
        }
        NavigateToHome();
        // Both tasks are started without being awaited, so the home screen appears without waiting
        // for them.
        ShowStockNoticesAsync();
        WarmUpVoucherMastersAsync();
    }

    // Loading the voucher masters once up front means the first sales / purchase invoice
    // opens as fast as the ones after it. Failing silently, because a screen that actually
    // matters will load its own data when opened.
    private async Task WarmUpVoucherMastersAsync()
    {
        try
        {
            var voucherEntry = _serviceProvider.GetRequiredService<VoucherEntryViewModel>();
            await voucherEntry.WarmUpMastersAsync();
        }
        catch { /* purely an optimisation - never surface a problem here */ }
    }

    [RelayCommand]
    public void NavigateToCompanySettings()
    {
        // Edit the company currently open in the app; the form's own picker can switch if needed.
        OpenCompanySettings(0);
    }

    [RelayCommand]
    public void NavigateToDataTools()
    {
        // Pushing the current screen first lets the RequestClose handler, NavigateBack, return to
        // it.
        PushCurrentToHistory();
        CurrentRoute = "/settings/data";
        var vm = _serviceProvider.GetRequiredService<CompanyDataToolsViewModel>();
        vm.RequestClose += NavigateBack;
        // After companies are added or removed, the switcher list is reloaded. If the stored
        // ActiveCompanyId is missing or Guid.Empty, the active company is treated as gone and the
        // user is sent to the company list.
        vm.CompaniesChanged += () =>
        {
            CompanySwitcher.LoadCompaniesAsync();
            var id = _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;
            if (id == Guid.Empty)
            {
                ActiveCompanyName = "No company selected";
                NavigateToCompanies();
            }
        };
        vm.LoadAsync();
        CurrentContent = vm;
    }

    public void OpenCompanySettings(int tab)
    {
        PushCurrentToHistory();
        CurrentRoute = "/settings/company";
        var vm = _serviceProvider.GetRequiredService<CompanySettingsViewModel>();
        // Saving refreshes the name in the shell and the switcher list so a renamed company shows
        // at once.
        vm.Saved += c =>
        {
            ActiveCompanyName = c.Name;
            CompanySwitcher.LoadCompaniesAsync();
        };
        // The tab is chosen before LoadAsync starts, so the form opens on the requested tab.
        vm.OpenTab(tab);
        vm.LoadAsync();
        CurrentContent = vm;
    }

    [RelayCommand]
    public void OpenGstSettings() => OpenCompanySettings(2);

    [RelayCommand]
    public void OpenBankPrintSettings() => OpenCompanySettings(3);

    [RelayCommand]
    public void OpenCashShiftSettings() => OpenCompanySettings(4);

    [RelayCommand]
    public void OpenSalesRuleSettings() => OpenCompanySettings(5);

    [RelayCommand]
    public void OpenPurchaseConfiguration() => OpenCompanySettings(6);

    [RelayCommand]
    public async Task OpenSupplierTieUps()
    {
        // Without an active company the command returns silently and shows no notice.
        var companyId = _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;
        if (companyId == Guid.Empty) return;

        await SupplierTieUpsWindow.ShowAsync(
            _serviceProvider.GetRequiredService<IElraTroClient>(),
            companyId,
            true);
    }

    [RelayCommand]
    public async Task OpenServiceDesk()
    {
        var companyId = _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;
        if (companyId == Guid.Empty) return;

        await ServiceDeskWindow.ShowAsync(
            _serviceProvider.GetRequiredService<IElraTroClient>(),
            companyId);
    }

    [RelayCommand]
    public void OpenMessagingSettings() => OpenCompanySettings(9);

    [RelayCommand]
    public void OpenCustomerSharingSettings() => OpenCompanySettings(11);

    [RelayCommand]
    public void OpenPaymentGatewaySettings() => OpenCompanySettings(8);

    [RelayCommand]
    public void NavigateToDailyStockEntry() => OpenDailyStock(0, "/add-ons/daily-stock-entry");

    [RelayCommand]
    public void NavigateToDailyStockOverview() => OpenDailyStock(0, "/add-ons/daily-stock");

    /// <summary>
    /// Unlike the settings screens, the daily stock and production screens replace the content
    /// without pushing the current screen onto the history. Both callers pass tab 0 and differ only
    /// in route.
    /// </summary>
    private void OpenDailyStock(int tab, string route)
    {
        CurrentRoute = route;
        var vm = _serviceProvider.GetRequiredService<DailyStockViewModel>();
        vm.RequestClose += NavigateBack;
        // The register request opens the catalog report keyed "daily-stock-register".
        vm.RequestOpenRegister += () => OpenCatalogReport("daily-stock-register");
        vm.InitializeAsync(tab);
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToDailyProduction()
    {
        CurrentRoute = "/add-ons/daily-production";
        var vm = _serviceProvider.GetRequiredService<DailyProductionViewModel>();
        vm.RequestClose += NavigateBack;
        vm.InitializeAsync(0);
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToTargetSetup() => NavigateToTargetSetup(null, null);

    public void NavigateToTargetSetup(int? year, int? month)
    {
        PushCurrentToHistory();
        CurrentRoute = "/add-ons/targets";
        var vm = _serviceProvider.GetRequiredService<TargetSetupViewModel>();
        vm.RequestClose += NavigateBack;
        // Setup and dashboard can open each other, and each push adds a history entry, so
        // switching back and forth grows the history by one entry per switch.
        vm.RequestOpenDashboard += NavigateToTargetDashboard;
        vm.InitializeAsync(year, month);
        CurrentContent = vm;
    }

    public void NavigateToTargetDashboard()
    {
        PushCurrentToHistory();
        CurrentRoute = "/add-ons/performance-dashboard";
        var vm = _serviceProvider.GetRequiredService<TargetDashboardViewModel>();
        vm.RequestClose += NavigateBack;
        vm.RequestOpenTargetSetup += (y, m) => NavigateToTargetSetup(y, m);
        vm.InitializeAsync();
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToMarketConnect()
    {
        CurrentRoute = "/settings/market-connect";
        var vm = _serviceProvider.GetRequiredService<MarketConnectViewModel>();
        vm.RequestClose += NavigateBack;
        vm.InitializeAsync();
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToLoyaltySettings()
    {
        CurrentRoute = "/settings/loyalty";
        var vm = _serviceProvider.GetRequiredService<LoyaltySettingsViewModel>();
        vm.RequestClose += NavigateBack;
        vm.InitializeAsync();
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToHome()
    {
        // A group company's own home screen is its group reports (OpenGroupHomeIfGroup), so Home
        // brings the user back to them.
        if (_settings.Get<bool?>("ActiveCompanyIsGroup", null) == true)
        {
            NavigateToGroupReports();
            _navigationHistory.Clear();
            return;
        }

        _navigationHistory.Clear();
        CurrentRoute = "/home";
        // The shared Home instance is refreshed in the background with the current company and
        // user names. The returned task is discarded.
        _ = Home.RefreshAsync(ActiveCompanyName, CurrentUserName);
        CurrentContent = Home;
    }

    // After a short pause so the dashboard has finished its own load, surface a heads-up if any
    // stock item has dropped to zero or under its reorder level.
    private async Task ShowStockNoticesAsync()
    {
        // The 800 ms wait comes before counting.
        await Task.Delay(800);
        var (low, outOfStock) = await Home.CountStockAlertsAsync();
        // Both counts positive gives one combined notice that opens the out-of-stock report; for
        // example, 2 out and 5 low gives "2 item(s) out of stock, 5 low in stock". Only low items
        // open the low-stock report, and zero for both shows nothing.
        if (outOfStock > 0 && low > 0)
            Notify?.Invoke("Stock Alert",
                $"{outOfStock} item(s) out of stock, {low} low in stock. Click to view.",
                true, OpenOutOfStock);
        else if (outOfStock > 0)
            Notify?.Invoke("Out of stock",
                $"{outOfStock} item(s) have nothing left to sell. Click to see them.",
                true, OpenOutOfStock);
        else if (low > 0)
            Notify?.Invoke("Low stock",
                $"{low} item(s) are at or below their reorder level. Click to see them.",
                true, OpenLowStock);
    }

    /// <summary>
    /// Each entry holds a label, a keyboard shortcut text (empty for Calculator), an icon path-data
    /// string and its command. Entries whose command fails MayUse are dropped, so the list can be
    /// shorter than this table.
    /// </summary>
    private IReadOnlyList<QuickAction> BuildQuickActions() =>
        new List<QuickAction>
        {
            new("Date", "Ctrl+D", "M4,6H20V20H4Z M4,10H20 M8,3V7 M16,3V7 M8,14H10 M14,14H16 M8,17H10", ShowWorkingDateCommand),
            new("Company", "Ctrl+C", "M4,21V4H14V21 M14,9H20V21 M2,21H22 M7.5,8H10.5 M7.5,12H10.5 M7.5,16H10.5 M17,13V13.5 M17,17V17.5", NavigateToCompaniesCommand),
            new("Item", "Ctrl+I", "M12,3L20,7.5V16.5L12,21L4,16.5V7.5Z M4,7.5L12,12L20,7.5 M12,12V21", NavigateToStockItemsCommand),
            new("Ledger", "Ctrl+L", "M6,3H18V21H6Z M6,3V21 M9,7H15 M9,11H15 M9,15H13", NavigateToLedgersCommand),
            new("Payment", "Alt+P", "M3,6H21V18H3Z M3,10H21 M15,14.5H18 M12,2L12,6", OpenPaymentVoucherCommand),
            new("Receipt", "Alt+R", "M3,6H21V18H3Z M3,10H21 M15,14.5H18 M12,22L12,18", OpenReceiptVoucherCommand),
            new("Sales", "Alt+S", "M6,3H18V21L15,19L12,21L9,19L6,21Z M9,8H15 M9,12H15 M9,16H12", OpenSalesInvoiceCommand),
            new("Sales Return", "Alt+Shift+S", "M9,14L4,9L9,4 M4,9H15A5,5 0 0 1 15,19H11", OpenCreditNoteCommand),
            new("Purchase", "Ctrl+P", "M2,6H14V16H2Z M14,10H18L21,13V16H14 M6,16.5A2,2 0 1 1 6,20.5A2,2 0 1 1 6,16.5 M17,16.5A2,2 0 1 1 17,20.5A2,2 0 1 1 17,16.5", OpenPurchaseInvoiceCommand),
            new("Purchase Return", "Alt+Shift+P", "M15,14L20,9L15,4 M20,9H9A5,5 0 0 0 9,19H13", OpenDebitNoteCommand),
            new("Reports", "Alt+Shift+R", "M4,20H20 M7,16V11 M12,16V6 M17,16V9", NavigateToReportsCommand),
            new("Configure", "Alt+Shift+C", "M4,7H13 M17,7H20 M15,5V9 M4,17H7 M11,17H20 M9,15V19", NavigateToCompanySettingsCommand),
            new("Calculator", "", "M6,3H18V21H6Z M9,6.5H15V9.5H9Z M9,13V13.2 M12,13V13.2 M15,13V13.2 M9,17V17.2 M12,17V17.2 M15,17V17.2", OpenCalculatorCommand),
        }.Where(a => MayUse(a.Command)).ToList();

    private void UpdateWorkingDateText()
    {
        // The status line is marked as backdated whenever the working date differs from today.
        IsWorkingDateBackdated = !_workingDate.IsToday;
        // Invariant culture keeps the day and month abbreviations in English whatever the system
        // culture; the format is short day name, two-digit day, short month name and four-digit
        // year.
        WorkingDateText = _workingDate.Date.ToString("ddd, dd-MMM-yyyy", CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    public void ShowWorkingDate()
    {
        // The DateOnly is turned into midnight of that day for the picker's DateTimeOffset value.
        WorkingDateEdit = new DateTimeOffset(_workingDate.Date.ToDateTime(TimeOnly.MinValue));
        IsWorkingDateOpen = true;
    }

    [RelayCommand]
    public void ApplyWorkingDate()
    {
        // With no date picked, the working date stays as it was, but the text is still refreshed
        // and the popup still closes.
        if (WorkingDateEdit.HasValue)
            _workingDate.Set(DateOnly.FromDateTime(WorkingDateEdit.Value.DateTime));
        // The status line shows the date just chosen.
        UpdateWorkingDateText();
        IsWorkingDateOpen = false;
    }

    [RelayCommand]
    public void CloseWorkingDate() => IsWorkingDateOpen = false;

    [RelayCommand]
    public void ResetWorkingDate()
    {
        _workingDate.ResetToToday();
        UpdateWorkingDateText();
        IsWorkingDateOpen = false;
    }

    [RelayCommand]
    public void OpenCalculator()
    {
        try
        {
            // On other operating systems the command does nothing and shows no notice.
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo("calc.exe") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Notify?.Invoke("Calculator", "Windows Calculator could not be opened: " + ex.Message, false, null);
        }
    }

    [RelayCommand]
    public void OpenLowStock() => OpenReport(ReportCatalog.LowStock);

    [RelayCommand]
    public void OpenOutOfStock() => OpenReport(ReportCatalog.OutOfStock);

    // ================= DATABASE BACKUP =================

    // Built on first use.
    private DailyBackupRunner DailyBackup
    {
        get
        {
            // Built lazily and cached, so the Notice handler below is attached only once.
            if (_dailyBackup is not null) return _dailyBackup;

            _dailyBackup = _serviceProvider.GetRequiredService<DailyBackupRunner>();
            _dailyBackup.Notice += (title, message, important) =>
                Dispatcher.UIThread.Post(() =>
                    Notify?.Invoke(title, message, important, important ? OpenDailyBackup : null));
            return _dailyBackup;
        }
    }

    // Runs the daily backup step once the app is configured.
    private async Task RunDailyBackupTickAsync()
    {
        try
        {
            // Before the app is configured (the setting defaults to false), the tick does nothing.
            if (!_settings.Get("IsConfigured", false)) return;
            await DailyBackup.TickAsync();
        }
        catch { /* never let a background housekeeping step throw into the UI */ }
    }

    /// <summary>
    /// Tab 1 of the data tools screen holds the daily backup.
    /// </summary>
    public void OpenDailyBackup() => OpenDataTools(1);

    private string? ConnectionString => _settings.Get<string?>("ConnectionString", null);

    // Manual backup from the sidebar.
    [RelayCommand]
    public async Task BackupNow()
    {
        // The local host manager not running is taken to mean this PC is a LAN client.
        if (!_hostManager.IsRunning)
        {
            Notify?.Invoke("Backup", "This PC is a LAN client: back up on the server PC instead.", false, null);
            return;
        }

        // IsBackingUp is cleared in finally, so the sidebar state resets on both success and
        // failure. LastBackupFile is recorded only on success.
        IsBackingUp = true;
        try
        {
            var result = await DatabaseBackupService.BackupAsync(ConnectionString);
            _settings.Set("LastBackupFile", result.FilePath);
            Notify?.Invoke("Backup complete",
                "Saved " + Path.GetFileName(result.FilePath) + " in " + Path.GetDirectoryName(result.FilePath), false, null);
        }
        catch (Exception ex)
        {
            Notify?.Invoke("Backup failed", ex.Message, false, null);
        }
        finally
        {
            IsBackingUp = false;
        }
    }

    // ================= EXIT COUNTDOWN =================

    public void RequestExit()
    {
        // Backup on exit is offered only when the local host is running and the shell is visible.
        // The remembered BackupOnExit choice, default true, applies only then.
        CanBackup = _hostManager.IsRunning && IsShellVisible;
        BackupOnExit = CanBackup && _settings.Get("BackupOnExit", true);
        var unsaved = CurrentContent as IUnsavedChanges;
        // The warning is built only when the current screen reports unsaved changes; it uses the
        // form's own text when given, otherwise a generic line.
        ExitMessage = unsaved is { HasUnsavedChanges: true }
            ? $"⚠ {unsaved.UnsavedChangesText ?? "The form on screen has data that is not saved."} Closing the app loses it - Esc goes back to it."
            : null;
        IsExitOpen = true;

        // The countdown only runs when there is actually a backup to take - otherwise Esc just
        // waits for a person.
        if (CanBackup && _exitCountdown.Start(ExitMessage is not null))
        {
            // One timer is created and reused across exit requests.
            _exitTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, OnExitTimerTick);
            _exitTimer.Stop();          // restart from the beginning if exit is asked for twice
            _exitTimer.Start();
        }
        // These properties are computed elsewhere, so bindings are told to re-read them.
        OnPropertyChanged(nameof(ExitSkipCaption));
        OnPropertyChanged(nameof(IsExitCountdownRunning));
    }

    [RelayCommand]
    public void CancelExit()
    {
        StopExitCountdown();
        IsExitOpen = false;
    }

    [RelayCommand]
    public Task ExitWithBackup()
    {
        // Setting the choice first means ConfirmExit both takes the backup and stores the choice
        // for next time.
        BackupOnExit = true;
        return ConfirmExit();
    }

    [RelayCommand]
    public Task ExitWithoutBackup()
    {
        BackupOnExit = false;
        return ConfirmExit();
    }

    // Closes through the application lifetime.
    [RelayCommand]
    public async Task ConfirmExit()
    {
        // The countdown is stopped before any awaits below, so it cannot run on while the exit is
        // in progress.
        StopExitCountdown();

        // The choice is stored only when a backup was offered, so a LAN-client exit does not
        // overwrite the saved preference.
        if (CanBackup)
        {
            _settings.Set("BackupOnExit", BackupOnExit);
        }

        // Let a scheduled daily backup that is still running finish before closing.
        if (DailyBackupService.IsRunning)
        {
            IsBackingUp = true;
            ExitMessage = "Finishing today's daily backup before closing...";
            await DailyBackupService.WaitIdleAsync();
            IsBackingUp = false;
        }

        if (CanBackup && BackupOnExit)
        {
            IsBackingUp = true;
            ExitMessage = "Backing up the company data...";
            try
            {
                var result = await DatabaseBackupService.BackupAsync(ConnectionString);
                _settings.Set("LastBackupFile", result.FilePath);
            }
            catch (Exception ex)
            {
                // On failure the method returns with the dialog still open and ExitConfirmed
                // unset. The message tells the user how to close anyway.
                IsBackingUp = false;
                ExitMessage = "Backup failed: " + ex.Message + "  Use \"Skip backup & close\" to close anyway.";
                return;
            }
            IsBackingUp = false;
        }

        // ExitConfirmed is set before Shutdown.
        ExitConfirmed = true;
        IsExitOpen = false;
        // If the lifetime is not a classic desktop one, the dialog closes but the app keeps
        // running.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            lifetime.Shutdown();
        }
    }

    [RelayCommand]
    public void NavigateToDashboard()
    {
        // The dashboard uses route "/" and, unlike Home, leaves the history untouched.
        CurrentRoute = "/";
        Dashboard.UserName = CurrentUserName;
        Dashboard.RefreshAsync(ActiveCompanyName, CompanySwitcher.SelectedCompany);
        CurrentContent = Dashboard;
    }

    [RelayCommand]
    public void NavigateToCompanies()
    {
        PushCurrentToHistory();
        CurrentRoute = "/companies";
        CurrentContent = CompanySwitcher;
    }

    [RelayCommand]
    public void NavigateToAccountMaster()
    {
        PushCurrentToHistory();
        CurrentRoute = "/account-master-hub";
        var vm = _serviceProvider.GetRequiredService<AccountMasterHubViewModel>();
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToLedgers()
    {
        PushCurrentToHistory();
        CurrentRoute = "/ledgers";
        var vm = _serviceProvider.GetRequiredService<LedgersViewModel>();
        // Executing the load command with no parameter starts the ledger load before the view is
        // shown.
        vm.LoadLedgersCommand.Execute(null);
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToAccountGroups()
    {
        PushCurrentToHistory();
        CurrentRoute = "/account-groups";
        var vm = _serviceProvider.GetRequiredService<AccountGroupsViewModel>();
        vm.LoadGroupsCommand.Execute(null);
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToCostCentres()
    {
        PushCurrentToHistory();
        CurrentRoute = "/cost-centres";
        var vm = _serviceProvider.GetRequiredService<CostCentresViewModel>();
        vm.LoadDataCommand.Execute(null);
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToSalesmen()
    {
        PushCurrentToHistory();
        CurrentRoute = "/salesmen";
        var vm = _serviceProvider.GetRequiredService<SalesmenViewModel>();
        vm.LoadSalesmenCommand.Execute(null);
        CurrentContent = vm;
    }

    [RelayCommand]
    public void OpenMasterSheet(string? kind)
    {
        PushCurrentToHistory();
        CurrentRoute = "/masters/sheet";
        var vm = _serviceProvider.GetRequiredService<MasterSheetViewModel>();
        // A null kind opens the stock-items sheet.
        vm.Open(kind ?? "StockItems");
        CurrentContent = vm;
    }

    [RelayCommand]
    public void OpenPrinterConfiguration() => OpenPrinterConfiguration(null);

    /// <summary>
    /// This overload always passes design as false, so it opens the printer screen.
    /// </summary>
    public void OpenPrinterConfiguration(string? document) => OpenPrintScreen(false, document);

    [RelayCommand]
    public void OpenPrintDesigner() => OpenPrintDesigner(0, null);

    public void OpenPrintProfileDesigner(string document) => OpenPrintDesigner(0, document);

    public void OpenPrintDesigner(int tab, string? document)
    {
        PushCurrentToHistory();
        CurrentRoute = "/settings/print-designer";
        var vm = _serviceProvider.GetRequiredService<PrintDesignerViewModel>();
        // A document name not in the designer's list is ignored, and the current selection is
        // kept.
        if (document is not null && vm.Profiles.Documents.Contains(document))
            vm.Profiles.SelectedDocument = document;
        // The tab is set regardless of whether the document matched.
        vm.SelectedTab = tab;
        CurrentContent = vm;
    }

    private void OpenPrintScreen(bool design, string? document)
    {
        if (design) { OpenPrintProfileDesigner(document!); return; }
        PushCurrentToHistory();
        CurrentRoute = "/settings/printers";
        var vm = _serviceProvider.GetRequiredService<PrinterConfigurationViewModel>();
        // As in the designer, an unknown document name leaves the printer screen's selection
        // unchanged.
        if (document is not null && vm.Documents.Contains(document))
            vm.SelectedDocument = document;
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToSalesmanAssignment()
    {
        PushCurrentToHistory();
        CurrentRoute = "/salesmen/assignment";
        var vm = _serviceProvider.GetRequiredService<SalesmanAssignmentViewModel>();
        vm.LoadAsync();
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToContacts()
    {
        PushCurrentToHistory();
        CurrentRoute = "/contacts";
        var vm = _serviceProvider.GetRequiredService<ContactsViewModel>();
        vm.LoadContactsCommand.Execute(null);
        CurrentContent = vm;
    }
}
