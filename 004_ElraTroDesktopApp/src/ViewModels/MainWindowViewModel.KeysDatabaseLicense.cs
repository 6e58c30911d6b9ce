using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using ElraTro.Desktop.App.Infrastructure;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Core.Hotkeys;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The desktop shell's view model: keyboard routing, the in-app database change,
/// licence gating and the top menu.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>Routes a key event (from the window) to its handler.</summary>
    /// <param name="inTextInput">The focus was in a text box.</param>
    public void ForwardKeyEvent(Avalonia.Input.KeyEventArgs e, bool inTextInput)
    {
        if (e.Handled)
        {
            return;
        }

        // discard-confirm modal owns the keyboard while open
        if (IsDiscardConfirmOpen)
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                KeepEditing();
            }
            else if (e.Key == Avalonia.Input.Key.Enter)
            {
                ConfirmDiscard();
            }

            // Every other key is marked handled so nothing reaches the screen behind the modal.
            e.Handled = true;
            return;
        }

        // so does the "change the connection?" warning (Esc cancels it)
        if (IsChangeDatabaseWarningOpen)
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                CancelChangeDatabase();
            }

            e.Handled = true;
            return;
        }

        // Exit modal owns the keyboard
        if (IsExitOpen)
        {
            // While a backup runs, Esc and Enter are swallowed but not marked handled, so the exit
            // cannot be cancelled or confirmed mid-backup.
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                if (!IsBackingUp)
                {
                    CancelExit();
                    e.Handled = true;
                }
            }
            else if (e.Key == Avalonia.Input.Key.Enter)
            {
                if (!IsBackingUp)
                {
                    // Enter takes the default action: a backup before exit when one is possible,
                    // otherwise a plain exit.
                    if (!CanBackup)
                    {
                        ConfirmExit();
                    }
                    else
                    {
                        ExitWithBackup();
                    }
                    e.Handled = true;
                }
            }
            else if (e.Key == Avalonia.Input.Key.S)
            {
                if (!IsBackingUp && CanBackup)
                {
                    ExitWithoutBackup();
                    e.Handled = true;
                }
            }

            return;
        }
        // working-date modal owns the keyboard while open
        if (IsWorkingDateOpen)
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                IsWorkingDateOpen = false;
                e.Handled = true;
            }
            else if (e.Key == Avalonia.Input.Key.Enter && !inTextInput)
            {
                ApplyWorkingDate();
                e.Handled = true;
            }

            return;
        }

        // read-only panels (about / shortcuts)
        if (IsShortcutsOpen || IsAboutOpen)
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                CloseOverlays();
                e.Handled = true;
            }

            return;
        }

        // setup and sign-in screens handle their own keys
        if (!IsShellVisible)
        {
            return;
        }

        // Only screens implementing IUnsavedChanges can be dirty; for others stockVoucher is null
        // and dirty is false.
        var stockVoucher = CurrentContent as IUnsavedChanges;
        var dirty = e.Key == Avalonia.Input.Key.Escape
            && e.KeyModifiers == Avalonia.Input.KeyModifiers.None
            && stockVoucher?.HasUnsavedChanges == true;

        // A bare Esc on a screen with unsaved work asks before leaving it.
        // Voucher entry and POS billing handle Esc themselves.
        if (dirty
            && CurrentContent is not (VoucherEntryViewModel or PosBillingViewModel))
        {
            AskDiscard(UnsavedText(CurrentContent!), stockVoucher!.DiscardChanges);
            e.Handled = true;
            return;
        }

        if (CurrentContent is IKeyboardScreen keyboardScreen
            && keyboardScreen.HandleKey(e.Key, e.KeyModifiers, inTextInput))
        {
            e.Handled = true;
            return;
        }

        // Enter in a focused panel closes it first. Exact bare Enter only:
        // Enter/Shift+Enter in a multiline text box is line editing, not navigation.
        if (e.Key == Avalonia.Input.Key.Enter
            && e.KeyModifiers == Avalonia.Input.KeyModifiers.None
            && CurrentContent is not null
            && CloseOpenPanel(CurrentContent))
        {
            e.Handled = true;
            return;
        }

        var ctrl = e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control);
        var alt = e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Alt);
        var shift = e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Shift);
        Action? shortcut = e.Key switch
        {
            Avalonia.Input.Key.F1 when !ctrl && !alt => NavigateToHome,
            Avalonia.Input.Key.F11 when !ctrl && !alt => NavigateToDashboard,
            Avalonia.Input.Key.D when ctrl && !alt && !shift => ShowWorkingDate,
            Avalonia.Input.Key.C when ctrl && !alt && !shift
                => !inTextInput && (CurrentContent == Home || CurrentContent == Dashboard) ? NavigateToCompanies : null,
            Avalonia.Input.Key.C when !ctrl && alt && shift => NavigateToCompanySettings,
            Avalonia.Input.Key.I when ctrl && !alt && !shift => NavigateToStockItems,
            Avalonia.Input.Key.L when ctrl && !alt && !shift => NavigateToLedgers,
            Avalonia.Input.Key.L when ctrl && !alt && shift => () => Logout(),

            // --- vouchers ---
            Avalonia.Input.Key.P when !ctrl && alt && !shift => OpenPaymentVoucher,
            Avalonia.Input.Key.P when !ctrl && alt && shift => OpenDebitNote,
            Avalonia.Input.Key.P when ctrl && !alt && !shift => OpenPurchaseInvoice,
            Avalonia.Input.Key.R when !ctrl && alt && !shift => OpenReceiptVoucher,
            Avalonia.Input.Key.R when !ctrl && alt && shift => NavigateToReports,
            Avalonia.Input.Key.S when ctrl && !alt && !shift => NavigateToPosBilling,
            Avalonia.Input.Key.S when !ctrl && alt && !shift => OpenSalesInvoice,
            Avalonia.Input.Key.S when !ctrl && alt && shift => OpenCreditNote,

            // --- function keys ---
            Avalonia.Input.Key.F2 when !ctrl && !alt => NavigateToPosBilling,
            Avalonia.Input.Key.F3 when !ctrl && !alt => NavigateToVouchers,
            Avalonia.Input.Key.F4 when !ctrl && !alt => NavigateToNewVoucher,
            Avalonia.Input.Key.F5 when !ctrl && !alt => NavigateToAccountMaster,
            Avalonia.Input.Key.F6 when !ctrl && !alt => NavigateToInventoryMaster,
            Avalonia.Input.Key.F7 when !ctrl && !alt => NavigateToCashierShifts,
            Avalonia.Input.Key.F8 when !ctrl && !alt => NavigateToEodDenomination,
            Avalonia.Input.Key.F9 when !ctrl && !alt => NavigateToReports,
            Avalonia.Input.Key.F12 when !ctrl && !alt => NavigateToSettings,
            Avalonia.Input.Key.Z when !ctrl && alt => () => NavigateToStockQuery(),

            // --- masters ---
            Avalonia.Input.Key.O when ctrl && !alt && !shift => NavigateToCompanies,
            Avalonia.Input.Key.G when ctrl && !alt && !shift => NavigateToCompliance,
            Avalonia.Input.Key.T when ctrl && !alt && !shift => NavigateToTally,
            Avalonia.Input.Key.Y when ctrl && !alt && !shift => NavigateToSyncCenter,

            Avalonia.Input.Key.Escape when !ctrl && !alt && !shift && CurrentContent != Home => NavigateBack,
            _ => null,
        };

        if (shortcut is not null)
        {
            shortcut.Invoke();
            e.Handled = true;
            return;
        }

        // Ledger/account hotkey registry — keys at Home / Dashboard only, text inputs
        // and Ctrl/Alt chords excluded.
        if ((CurrentContent == Dashboard || CurrentContent == Home) && !inTextInput && !ctrl && !alt)
        {
            // The key name is used as both Key and Code for the hotkey manager.
            var keyLike = new KeyLike { Key = e.Key.ToString(), Code = e.Key.ToString(), ShiftKey = shift };
            _hotkeyManager.HandleKeyDown(keyLike);
            if (keyLike.DefaultPrevented)
            {
                e.Handled = true;
            }
        }
    }

    /// <summary>True for the company's (or app's) Owner / Administrator — gates Change Database.</summary>
    private bool IsOwnerOrAdministrator =>
        _settings.Get<bool>("CurrentUserIsOwner") || _settings.Get<bool>("CurrentUserIsAdministrator");

    /// <summary>The database this PC is using right now.</summary>
    private string CurrentDatabaseName
    {
        get
        {
            var name = _settings.Get<string>("DatabaseName");
            return string.IsNullOrEmpty(name) ? "the current database" : name;
        }
    }

    /// <summary>
    /// Opens the setup wizard in change-database mode, behind the
    /// "you're about to leave this database" warning.
    /// </summary>
    [RelayCommand]
    public void ChangeDatabaseConnection()
    {
        if (!IsOwnerOrAdministrator)
        {
            Notify?.Invoke("Administrator only",
                "Only the owner or an administrator can change the database this PC uses. Ask them to sign in and open Settings › Connect › Database Connection.",
                true, null);
            return;
        }

        // Already on the database screen — nothing to do.
        if (_databaseSwitch is not null && CurrentContent == SetupWizard)
        {
            return;
        }

        LeaveFormThen(() => ShowChangeDatabaseWarning());
    }

    /// <summary>
    /// The "you're about to leave this database" modal: the current-database line and
    /// the list of what happens when the database changes.
    /// </summary>
    private void ShowChangeDatabaseWarning()
    {
        // An empty Guid counts as no company open, the same as a missing setting.
        var company = _settings.Get<Guid?>("ActiveCompanyId") is { } companyId && companyId != Guid.Empty
            ? ActiveCompanyName
            : null;

        ChangeDatabaseCurrentText = company is not null
            ? $"Open now: {company} - database '{CurrentDatabaseName}'"
            : $"Database in use: '{CurrentDatabaseName}'";

        // Counts each screen in the history once, leaving out the current one; the current screen
        // is warned about by the general "save first" line.
        var unsavedScreens = _navigationHistory.Select(h => h.Item1).Distinct()
            .Where(vm => vm != CurrentContent && vm is IUnsavedChanges { HasUnsavedChanges: true }).Count();
        var lines = new List<string>
        {
            "Nothing changes while you fill in the database form - Cancel (Esc) brings you straight back here, still signed in.",
            company is not null
                ? $"Once the new database is connected, {company} is closed, you are signed out and you sign in to the new database."
                : "Once the new database is connected, you are signed out and you sign in to the new database.",
            "Save the bills and entries you are working on first: anything typed and not saved is lost when the database changes.",
        };

        if (unsavedScreens > 0)
        {
            // Singular and plural wording, e.g. 1 → "1 other open screen has", 3 → "3 other open
            // screens have".
            lines.Add($"{unsavedScreens} other open screen{(unsavedScreens == 1 ? " has" : "s have")} unsaved entries - go back and save {(unsavedScreens == 1 ? "it" : "them")} first.");
        }

        lines.Add("The data in the current database is not touched; you can switch back to it at any time.");
        lines.Add("Only this PC changes - other PCs keep the database they use.");
        ChangeDatabaseWarningText = string.Join(Environment.NewLine, lines.Select(l => "•  " + l));
        IsChangeDatabaseWarningOpen = true;
    }

    [RelayCommand]
    public void CancelChangeDatabase() => IsChangeDatabaseWarningOpen = false;

    [RelayCommand]
    public void ContinueChangeDatabase()
    {
        // Guards against the command firing without the warning shown, such as a double click
        // after it has already closed.
        if (!IsChangeDatabaseWarningOpen)
        {
            return;
        }

        IsChangeDatabaseWarningOpen = false;
        OpenDatabaseChange(CurrentContent!, CurrentRoute);
    }

    /// <summary>The wizard changes the database: its Cancel returns to <paramref name="returnTo"/>, its Done to sign-in on the new database.</summary>
    private void OpenDatabaseChange(ViewModelBase returnTo, string returnRoute)
    {
        // The step watcher is attached once for the view model's life; without this flag every
        // change-database run would add another handler and complete the switch several times.
        if (!_watchingWizardSteps)
        {
            _watchingWizardSteps = true;
            SetupWizard.PropertyChanged += (_, e) =>
            {
                // The wizard's own Cancel ends the change: back to the work it was opened from.
                if (e.PropertyName == nameof(SetupWizardViewModel.IsChangingDatabase)
                    && !SetupWizard.IsChangingDatabase && CurrentContent == SetupWizard)
                {
                    EndInAppDatabaseChangeOnCancel();
                    return;
                }

                if (e.PropertyName != nameof(SetupWizardViewModel.CurrentStep))
                {
                    return;
                }

                // Step 4 with the wizard no longer on screen means it finished behind the shell;
                // the switch completes only if the saved settings really differ, and clearing
                // _databaseSwitch first stops a second step event from starting it again.
                if (SetupWizard.CurrentStep == 4
                    && _databaseSwitch is not null
                    && CurrentContent != SetupWizard
                    && DatabaseSettingsChanged(_databaseSwitch))
                {
                    _databaseSwitch = null;
                    _ = CompleteDatabaseSwitchAsync();
                }
            };
        }

        // Snapshot taken before the wizard opens: the connection string, database name and run
        // mode saved here are what DatabaseSettingsChanged compares against later, and the screen
        // and route are where a cancel returns.
        _databaseSwitch = new DatabaseSwitch(returnTo, returnRoute, _settings.Get<string>("ConnectionString"), _settings.Get<string>("DatabaseName"), _settings.Get<string>("RunMode"));
        var company = _settings.Get<Guid?>("ActiveCompanyId") is { } changeCompanyId && changeCompanyId != Guid.Empty
            ? ActiveCompanyName
            : null;
        SetupWizard.BeginChangeDatabase(
            (company is not null ? $"You are working in {company} on '{CurrentDatabaseName}'. " : $"This PC uses '{CurrentDatabaseName}'. ")
            + "Nothing changes until the new database is connected - Cancel (Esc) returns you to your work. "
            + "Once it is connected, " + (company is not null ? "the company is closed and " : "")
            + "you sign in to the new database; unsaved entries are lost.");
        CurrentRoute = "/settings/database";
        CurrentContent = SetupWizard;
    }

    /// <summary>True when the connection string, database name or run mode differs from before the change.</summary>
    private bool DatabaseSettingsChanged(DatabaseSwitch from)
    {
        return !string.Equals(_settings.Get<string>("ConnectionString"), from.ConnectionString, StringComparison.Ordinal)
            || !string.Equals(_settings.Get<string>("DatabaseName"), from.DatabaseName, StringComparison.Ordinal)
            || !string.Equals(_settings.Get<string>("RunMode"), from.RunMode, StringComparison.Ordinal);
    }

    private bool EndInAppDatabaseChangeOnCancel()
    {
        var from = _databaseSwitch;
        if (from is null)
        {
            return false;
        }

        _databaseSwitch = null;

        // A cancel after the wizard already saved new settings still counts as a switch: the app
        // is now pointing at the new database, so the session must end rather than return to old
        // screens.
        if (DatabaseSettingsChanged(from))
        {
            _ = CompleteDatabaseSwitchAsync();
            return true;
        }

        // Returning to the wizard would trap the user in the flow being cancelled, so that falls
        // back to the dashboard; a change opened from the sign-in screen returns there.
        if (from.ReturnTo is { } returnTo && returnTo != SetupWizard)
        {
            CurrentRoute = from.ReturnRoute;
            CurrentContent = returnTo;
        }
        else
        {
            NavigateToDashboard();
        }

        Notify?.Invoke("Database not changed", "You are still working on '" + CurrentDatabaseName + "'.", false, null);
        return true;
    }

    private void AbandonInAppDatabaseChange()
    {
        var from = _databaseSwitch;
        // While the wizard is provisioning the change is left alone; cancelling mid-provisioning
        // could leave the new database half set up.
        if (from is null || SetupWizard.IsProvisioning)
        {
            return;
        }

        _databaseSwitch = null;
        SetupWizard.Cancel();

        if (DatabaseSettingsChanged(from))
        {
            // Posted rather than awaited so the sign-out and screen swap run after the current
            // call has left the wizard.
            Dispatcher.UIThread.Post(() => _ = CompleteDatabaseSwitchAsync());
        }
    }

    /// <summary>
    /// The connection moved to another database: close the open company, sign out and
    /// reconnect the sign-in screen to the new database.
    /// </summary>
    private async Task CompleteDatabaseSwitchAsync()
    {
        // Read before the settings are cleared, so the messages name the database just connected.
        var newDatabase = CurrentDatabaseName;

        try
        {
            // A failed server sign-out must not keep the local session alive, hence the empty
            // catch and the local clearing that follows.
            await _client.Auth.LogoutAsync();
        }
        catch
        {
            // The host may already be gone; the local session below still ends.
        }

        // Every per-user right and the active company are cleared before the sign-in screen shows,
        // so nothing from the old database carries over into the new one.
        _settings.Set("CurrentUserIsOwner", false);
        _settings.Set("CurrentUserIsAdministrator", false);
        _settings.Set("CurrentUserCanManageRoles", false);
        UserRights.Clear(_settings);
        _settings.Remove("ActiveCompanyId");
        _settings.Remove("ActiveCompanyName");
        _settings.Remove("ActiveCompanyIsGroup");
        ActiveCompanyName = "No company selected";
        BranchMasters.Set(Guid.Empty, false, true, null, false);
        _navigationHistory.Clear();

        // Stays off unless the restart fails; then the sign-in screen lets the user pick another
        // database instead of being stuck.
        Login.CanChangeDatabaseHere = false;
        IsShellVisible = false;
        CurrentContent = Login;
        Login.StatusMessage = "Connecting to '" + newDatabase + "'...";

        try
        {
            // The host is stopped and started again so it picks up the new connection settings.
            if (_hostManager.IsRunning)
            {
                await _hostManager.StopAsync();
            }

            await EnsureHostRunningAsync();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError("Restart on the new database failed: " + ex);
            Login.CanChangeDatabaseHere = true;
        }

        Login.RefreshDatabaseInfo();
        Login.StatusMessage = null;
        Login.ErrorMessage = null;

        // When the wizard created an admin account, its email is prefilled and the password
        // cleared for the first sign-in.
        var adminEmail = SetupWizard.CreatedAdminEmail;
        if (!string.IsNullOrEmpty(adminEmail))
        {
            Login.Email = adminEmail;
            Login.Password = string.Empty;
        }

        Notify?.Invoke("Database changed", "This PC now uses '" + newDatabase + "'. Sign in to continue.", false, null);
    }

    /// <summary>Surfaces an unexpected async failure as a notification (called by the view code-behind).</summary>
    public void ShowUnexpectedError(string message) => Notify?.Invoke("Something went wrong", message, true, null);

    private AppLicenseService LicenseService
    {
        get
        {
            if (_licenseService is not null)
            {
                return _licenseService;
            }

            _licenseService = _serviceProvider.GetRequiredService<AppLicenseService>();
            // The Changed handler is attached once, when the service is first resolved; it hops to
            // the UI thread because the service may raise it from a background task.
            _licenseService.Changed += () => Dispatcher.UIThread.Post(() =>
            {
                // The licence lock only applies once the gate is active, i.e. after a startup or
                // sign-in check has run.
                if (_licenseGateActive && _licenseService.IsLocked && CurrentContent is not LicenseViewModel)
                {
                    ShowLicenseLock();
                }
            });
            return _licenseService;
        }
    }

    /// <summary>
    /// Runs before the first screen. Returns true when the licence check locked the app
    /// and the licence screen is showing; once the licence is usable again the sign-in
    /// screen follows.
    /// </summary>
    private async Task<bool> LicenseLocksAtStartAsync()
    {
        try
        {
            // Check runs off the UI thread; RefreshAsync is only tried when the local result is
            // locked, to give the licence server a chance to unlock.
            await Task.Run(LicenseService.Check);

            if (!LicenseService.IsLocked)
            {
                ScheduleExpiryCheck();
                return false;
            }

            try
            {
                await LicenseService.RefreshAsync(force: true);
            }
            catch
            {
                // The licence server could not be reached; the local result stands.
            }

            if (!LicenseService.IsLocked)
            {
                ScheduleExpiryCheck();
                return false;
            }

            _licenseGateActive = true;
            // Locked at start: once unlocked, the sign-in screen follows instead of
            // OnLoginSucceeded.
            ShowLicenseLock(ShowSignInAfterUnlock);
            return true;
        }
        catch
        {
            // Any failure in the check fails open: the app continues as unlocked.
            return false;
        }
    }

    /// <summary>The switch from the licence screen to the sign-in form.</summary>
    private async void ShowSignInAfterUnlock()
    {
        // Sign-in needs the host: show the starting state while it is still coming up.
        IsShellVisible = false;
        Login.RefreshDatabaseInfo();
        CurrentContent = Login;
        var starting = _hostStart;
        // Sign-in needs the host running; the wait shows a starting state, and the database info
        // is reloaded once it is up.
        if (starting is not null && !starting.IsCompleted)
        {
            Login.IsStarting = true;
            Login.StatusMessage = "Starting the local server...";
            try { await starting; }
            catch { /* the host start reports its own failure */ }
            finally
            {
                Login.IsStarting = false;
                Login.StatusMessage = null;
                Login.RefreshDatabaseInfo(); // the host is running now — pick the database up
            }
        }
    }

    /// <summary>
    /// Checks the licence locally and, when it is locked, asks the licence server once.
    /// True → the licence screen is showing.
    /// </summary>
    private async Task<bool> LicenseLocksAsync()
    {
        try
        {
            await Task.Run(LicenseService.Check);
            // Set before the lock test so the background refresh below may still lock the shell
            // later.
            _licenseGateActive = true;
            if (!LicenseService.IsLocked)
            {
                ScheduleExpiryCheck();
                // Refresh from the licence server in the background; lock if it says so.
                _ = Task.Run(async () =>
                {
                    try { await LicenseService.RefreshAsync(force: true); }
                    catch { /* the server could not be reached */ }

                    Dispatcher.UIThread.Post(() =>
                    {
                        if (_licenseGateActive && LicenseService.IsLocked && CurrentContent is not LicenseViewModel)
                        {
                            ShowLicenseLock();
                        }
                    });
                });
                return false;
            }
            try
            {
                await LicenseService.RefreshAsync(force: true);
            }
            catch
            {
                // The licence server could not be reached; the local result stands.
            }

            if (!LicenseService.IsLocked)
            {
                ScheduleExpiryCheck();
                return false;
            }

            ShowLicenseLock();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Post sign-in licence check.</summary>
    private async Task RecheckLicenseAfterSignInAsync()
    {
        try
        {
            if (await LicenseLocksAsync())
            {
                return;
            }
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>Re-checks the licence and locks the shell when it is no longer usable.</summary>
    private async Task RecheckLicenseAsync()
    {
        try
        {
            await Task.Run(LicenseService.Check);

            try
            {
                await LicenseService.RefreshAsync(false);
            }
            catch
            {
                // offline
            }

            if (_licenseGateActive && LicenseService.IsLocked && CurrentContent is not LicenseViewModel)
            {
                ShowLicenseLock();
                return;
            }

            ScheduleExpiryCheck();
        }
        catch
        {
            // fail open: never lock out the app on a bug here
        }
    }

    /// <summary>Schedules one re-check at the next licence expiry or refresh deadline.</summary>
    private void ScheduleExpiryCheck()
    {
        var license = LicenseService.Current.License;

        if (license is null)
        {
            return;
        }

        var now = DateTime.UtcNow;
        // Next deadline is the earlier of the future expiry and refresh times, e.g. expiry in 10
        // days and refresh in 3 days waits 3 days; past or missing dates are ignored.
        var ends = new[] { license.ValidUntilUtc, license.RefreshBeforeUtc }
            .Where(d => d is not null && d.Value > now)
            .Select(d => d!.Value)
            .DefaultIfEmpty(DateTime.MaxValue)
            .Min();

        if (ends == DateTime.MaxValue)
        {
            // No expiry → no timer at all.
            return;
        }

        // Only one timer lives at a time; a new schedule cancels the previous wait.
        _expiryTimer?.Cancel();
        var cts = _expiryTimer = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(ends - now, cts.Token);
                await RecheckLicenseAsync();
            }
            catch
            {
                // Timer cancelled by a newer re-check or by Dispose.
            }
        });
    }

    /// <summary>Shows the trial notice (clicking it opens the licence screen).</summary>
    private void NotifyTrialLimits()
    {
        var result = LicenseService.Current;
        if (result is not { IsUsable: true, License.IsTrial: true })
        {
            return;
        }
        Notify?.Invoke("Trial version", result.Message + " During the trial, vouchers can be dated only on the 1st or 2nd of a month. Click here to activate your licence.", true, NavigateToLicense);
    }

    /// <summary>
    /// The licence lock screen. <paramref name="afterUnlock"/> null = to the sign-in
    /// screen once the licence is usable again.
    /// </summary>
    private void ShowLicenseLock(Action? afterUnlock = null)
    {
        // A null argument keeps any callback already stored, so re-showing the lock does not lose
        // the startup sign-in step.
        if (afterUnlock is not null)
        {
            _afterUnlock = afterUnlock;
        }

        if (_lockScreen is not null)
        {
            // Already created: just bring it back.
            if (CurrentContent != _lockScreen)
            {
                IsShellVisible = false;
                CurrentRoute = "/license";
                CurrentContent = _lockScreen;
            }

            return;
        }

        var vm = _serviceProvider.GetRequiredService<LicenseViewModel>();
        _lockScreen = vm;
        vm.RequestSupport += NavigateToHelpSupport;
        vm.RequestClose += () =>
        {
            // A handler from an older lock screen instance is ignored.
            if (!ReferenceEquals(_lockScreen, vm))
            {
                return;
            }

            _lockScreen = null;
            if (LicenseService.IsLocked)
            {
                // Leaving a re-opened lock screen must go back to it, not to sign-in.
                ShowLicenseLock();
                return;
            }

            // Without a stored callback, unlocking continues as a completed sign-in.
            var next = _afterUnlock ?? OnLoginSucceeded;
            _afterUnlock = null;
            next();
        };

        IsShellVisible = false;
        CurrentRoute = "/license";
        CurrentContent = vm;
        vm.LoadAsync();
    }

    /// <summary>While the licence is locked, any screen outside the unlock path brings the lock screen back.</summary>
    private void GuardLicensedNavigation(ViewModelBase value)
    {
        // Screens on the unlock path stay reachable while locked: licence, sign-in, setup, update,
        // access recovery and help.
        if (!_licenseGateActive
            || value is null or LicenseViewModel or LoginViewModel or SetupWizardViewModel
                or AppUpdateViewModel or AccessRecoveryViewModel or HelpSupportViewModel)
        {
            return;
        }

        if (_licenseService is { IsLocked: true })
        {
            // Posted so the lock screen replaces the screen after the current navigation finishes.
            Dispatcher.UIThread.Post(() => ShowLicenseLock());
        }
    }

    public IReadOnlyList<MenuNode> MainMenu
    {
        get;
        private set;
    }

    /// <summary>The menu bar reports how many top-level items fit; the rest go under "More".</summary>
    public void SetMenuFit(int count)
    {
        // Clamped to 0..item count; when every item fits, the plain menu is used with no "More"
        // entry.
        count = Math.Clamp(count, 0, MainMenu.Count);
        if (count == _menuFit && TopMenu.Count > 0)
            return;                                        // a measure pass with no real change → no root rebuild
        _menuFit = count;
        TopMenu = count >= MainMenu.Count
            ? MainMenu
            : MainMenu.Take(count).Append(new MenuNode("More") { Items = MainMenu.Skip(count).ToList() }).ToList();
    }

    [RelayCommand]
    public void ToggleToolbar()
    {
        IsToolbarExpanded = !IsToolbarExpanded;
    }

    public IReadOnlyList<ToolbarAction> ToolbarActions
    {
        get;
        private set;
    } = [];
}
