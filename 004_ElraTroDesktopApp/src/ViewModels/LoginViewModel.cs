/*
 * Runs the sign-in window. It collects a user name and password, waits for the local server when
 * the shell reports it is still starting, calls the auth API, and on success writes the user's
 * identity, rights, roles and default company into the settings store before raising
 * LoginSucceeded. When the server demands a reset, or the typed password is a known default, a
 * password prompt opens instead, and sign-in finishes only through ChangeDefaultPasswordAsync or
 * KeepDefaultPasswordAsync. A separate forgot flow first looks up the account's security question,
 * then resets the password with the answer. Update checks run silently from the constructor and on
 * demand, and both store the result that UpdateNowAsync installs from.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Core.Updates;
using BranoRel.Shared.Constants;
using Microsoft.Data.SqlClient;

namespace ElraTro.Desktop.App.ViewModels;

public partial class LoginViewModel : ViewModelBase
{
    /// <summary>
    /// API client behind every auth call here: login, logout, password change, keep-password, name
    /// update and the security-question lookup and reset.
    /// </summary>
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Optional. When it is null, every update command returns at once and AppVersion keeps the
    /// AppInfo value.
    /// </summary>
    private readonly IAppUpdateService? _updateService;

    [ObservableProperty] private bool _showPassword;

    /// <summary>True while the shell is still starting the local server - the Sign in button
    /// waits (the user sees "Starting the local server...") until it is ready.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSignIn))]
    private bool _isStarting;

    /// <summary>True while a sign-in is in progress.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSignIn))]
    private bool _isLoading;

    [ObservableProperty] private string? _errorMessage;
    /// <summary>
    /// StatusMessage is shared by sign-in, recovery and the update check, so whichever wrote last
    /// is what the user sees.
    /// </summary>
    [ObservableProperty] private string? _statusMessage;

    /// <summary>Title of the dialog shown once the user name and password were accepted - "Signing in..." while checking them.</summary>
    [ObservableProperty] private string _openingTitle = "✓ Signed in";

    /// <summary>Status line of that dialog - it changes to "Opening ElraTro..." once the account itself opens.</summary>
    [ObservableProperty] private string _openingText = "Opening ElraTro...";

    [ObservableProperty] private string _databaseName = "ElraTro";
    [ObservableProperty] private string _serverInfo = "localhost";
    [ObservableProperty] private string _appVersion = AppInfo.Version;
    [ObservableProperty] private bool _isOnlineVps;
    /// <summary>
    /// Set to true only by a failed sign-in that did not reach the server with a client-side
    /// answer, and cleared by CompleteSignIn. ReconfigureDatabase does nothing while it is false.
    /// </summary>
    [ObservableProperty] private bool _canChangeDatabaseHere;

    [ObservableProperty] private bool _isUpdateAvailable;
    [ObservableProperty] private string _availableVersion = string.Empty;
    [ObservableProperty] private bool _isUpdateChecking;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSignIn))]
    private bool _isUpdatingNow;
    [ObservableProperty] private int _updateProgress;
    [ObservableProperty] private string? _updateStatusMessage;
    /// <summary>
    /// Written by both the silent and the manual check. UpdateNowAsync stages from it and runs a
    /// new check when it is null or reports no update.
    /// </summary>
    private UpdateCheckResult? _lastUpdateCheckResult;

    /// <summary>
    /// IsStarting is not part of this, so the button stays usable during start-up and LoginAsync
    /// waits through WaitUntilReady instead.
    /// </summary>
    public bool CanSignIn => !IsLoading && !IsUpdatingNow;

    /// <summary>The shell hands the login gate - it must resolve true once the local server answers - so the button waits through a start-up.</summary>
    public Func<Task<bool>>? WaitUntilReady { get; set; }

    /// <summary>
    /// Raised only from CompleteSignIn, after the current-user settings were written, so handlers
    /// can read them.
    /// </summary>
    public event Action? LoginSucceeded;

    public event Action? RequestReconfigure;
    public event Action? RequestAppUpdate;
    public event Action? RequestLicense;
    public event Action? RequestRecovery;

    /// <summary>
    /// Starting sign-in name. A remembered e-mail loaded in the constructor replaces it.
    /// </summary>
    [ObservableProperty] private string _email = "owner@branorel.local";
    [ObservableProperty] private string _password = string.Empty;

    [ObservableProperty] private bool _rememberEmail = true;
    /// <summary>
    /// When false, LoginAsync removes any stored password and CompleteSignIn clears the typed one.
    /// </summary>
    [ObservableProperty] private bool _rememberPassword;

    // The password prompt after sign-in - the user either replaces the password or explicitly keeps it.
    [ObservableProperty] private bool _isPasswordPromptOpen;
    [ObservableProperty] private string _newPassword = string.Empty;
    [ObservableProperty] private string _confirmNewPassword = string.Empty;
    [ObservableProperty] private string? _passwordPromptError;
    [ObservableProperty] private bool _isPasswordPromptBusy;
    [ObservableProperty] private bool _canKeepPassword;
    [ObservableProperty] private string _accountName = string.Empty;
    [ObservableProperty] private string _accountEmail = string.Empty;
    [ObservableProperty] private bool _showNewPassword;
    /// <summary>
    /// The name as it stood at sign-in or at the last save. SaveNameIfChangedAsync compares against
    /// it to skip an unneeded server call.
    /// </summary>
    private string _accountNameAtSignIn = string.Empty;

    [ObservableProperty] private bool _isOpening;
    /// <summary>
    /// The signed-in user's id as text. It keys the per-user "DefaultPasswordKept:" setting.
    /// </summary>
    private string? _signedInUserId;

    // The "forgot" dialog - identify the account, answer the question set when the account was created, pick a new password.
    [ObservableProperty] private bool _isForgotOpen;
    [ObservableProperty] private bool _isForgotBusy;
    [ObservableProperty] private string _forgotIdentifier = string.Empty;
    [ObservableProperty] private string? _forgotAccountName;
    /// <summary>
    /// ForgotQuestion also drives ForgotQuestionFound, which gates the reset step of the forgot
    /// dialog.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ForgotQuestionFound))] private string? _forgotQuestion;
    [ObservableProperty] private string _forgotAnswer = string.Empty;
    [ObservableProperty] private string _forgotNewPassword = string.Empty;
    [ObservableProperty] private string _forgotConfirmPassword = string.Empty;
    [ObservableProperty] private bool _showForgotPassword;
    [ObservableProperty] private string? _forgotError;

    /// <summary>
    /// Matched ordinally, so a case difference is no match. A password in this list forces the
    /// prompt after sign-in, cannot be kept and cannot be chosen as the new one.
    /// </summary>
    private static readonly string[] KnownDefaultPasswords = ["<default-owner-password>", "<legacy-default-password>", "<legacy-default-password>"];

    public bool ForgotQuestionFound => !string.IsNullOrEmpty(ForgotQuestion);

    /// <summary>
    /// Order matters: database info is shown first, then the remembered e-mail and password are
    /// restored, and only then the update check starts.
    /// </summary>
    public LoginViewModel(IElraTroClient client, ISettingsStore settings, IAppUpdateService? updateService = null)
    {
        _client = client;
        _settings = settings;
        _updateService = updateService;
        if (_updateService != null && !string.IsNullOrWhiteSpace(_updateService.CurrentVersion))
            AppVersion = _updateService.CurrentVersion;

        RefreshDatabaseInfo();

        var rememberedEmail = _settings.Get<string>("RememberedEmail", null);
        if (!string.IsNullOrEmpty(rememberedEmail)) Email = rememberedEmail;

        var rememberedPassword = _settings.Get<string>("RememberedPassword", null);
        if (!string.IsNullOrEmpty(rememberedPassword))
        {
            // Unprotect returns null off Windows or when decryption throws. The password then
            // stays empty and RememberPassword stays false.
            var plain = Unprotect(rememberedPassword);
            if (plain != null)
            {
                Password = plain;
                RememberPassword = true;
            }
        }

        // The task is not awaited. The silent check swallows its own exceptions, so it cannot
        // fault construction.
        _ = CheckForUpdatesSilentlyAsync();
    }

    /// <summary>
    /// ServerInfo is "online server" in online mode, otherwise the DataSource of the stored
    /// connection string, otherwise localhost. For example, "Server=db01;Database=X" shows "db01".
    /// A malformed string makes the builder throw, and the catch falls back to localhost.
    /// </summary>
    public void RefreshDatabaseInfo()
    {
        DatabaseName = _settings.Get<string>("DatabaseName", null) ?? "ElraTro";
        var runMode = _settings.Get<string>("RunMode", null);
        // Compared ignoring case, so "onlinevps" counts as online mode too.
        IsOnlineVps = string.Equals(runMode, "OnlineVps", StringComparison.OrdinalIgnoreCase);
        var connectionString = _settings.Get<string>("ConnectionString", null);
        try
        {
            if (IsOnlineVps)
                ServerInfo = "online server";
            else if (!string.IsNullOrWhiteSpace(connectionString))
                ServerInfo = new SqlConnectionStringBuilder(connectionString).DataSource;
            else
                ServerInfo = "localhost";
        }
        catch
        {
            ServerInfo = "localhost";
        }
    }

    /// <summary>
    /// Resets only the form: the e-mail goes back to the remembered one or empty, and the typed
    /// password and remember flag are dropped. No stored setting is removed here.
    /// </summary>
    public void ForgetRememberedSignIn()
    {
        Email = _settings.Get<string>("RememberedEmail", null) ?? string.Empty;
        Password = string.Empty;
        RememberPassword = false;
        ErrorMessage = null;
        RefreshDatabaseInfo();
    }

    [RelayCommand]
    public void ReconfigureDatabase()
    {
        if (!CanChangeDatabaseHere) return;
        RequestReconfigure?.Invoke();
    }

    [RelayCommand]
    public async Task LoginAsync()
    {
        // A second tap while a sign-in or opening is under way, or while either dialog is open, is
        // ignored.
        if (IsLoading || IsOpening) return;
        if (IsPasswordPromptOpen || IsForgotOpen) return;

        // A blank or whitespace-only entry is rejected before any network call.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Enter your user name and password.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        StatusMessage = null;
        OpeningTitle = "Signing in...";
        OpeningText = IsStarting ? "Starting the local server - after an update this takes a little longer." : "Checking your user name and password...";
        // From here every exit path resets IsOpening, except success, where CompleteSignIn sets it
        // again.
        IsOpening = true;

        try
        {
            // The shell may still be bringing the local server up - wait for it rather
            // than failing and asking the user to tap Sign in again.
            if (IsStarting && WaitUntilReady != null)
            {
                // When the gate resolves false, the method returns without an error message, and
                // finally still clears IsLoading.
                if (!await WaitUntilReady())
                {
                    IsOpening = false;
                    return;
                }
            }
            OpeningText = "Checking your user name and password...";

            // Throws when the server refuses. Everything below runs only after the credentials
            // were accepted, so a refused sign-in leaves the stored settings unchanged.
            var auth = await _client.Auth.LoginAsync(Email, Password);

            if (RememberEmail) _settings.Set("RememberedEmail", Email);
            else _settings.Remove("RememberedEmail");
            // Protect returns null off Windows or on failure. The stored copy is then removed
            // rather than left as an older value.
            string? protected_ = RememberPassword ? Protect(Password) : null;
            if (protected_ != null) _settings.Set("RememberedPassword", protected_);
            else _settings.Remove("RememberedPassword");

            _settings.Set("CurrentUserFullName", auth.FullName);
            _settings.Set("CurrentUserId", auth.UserId);
            _settings.Set("CurrentUserEmail", auth.Email);
            // A null permission list compares as not true, so the flag becomes false.
            _settings.Set("CurrentUserCanManageCompanies", auth.Permissions?.Contains("Companies.Manage") == true);
            _settings.Set("CurrentUserCanManageRoles", auth.Permissions?.Contains("Roles.Manage") == true);
            UserRights.Save(_settings, auth.Permissions);
            UserRights.SaveVoucherCategories(_settings, auth.AllowedVoucherCategories);
            _settings.Set("CurrentUserIsOwner", auth.Roles?.Contains("Owner") == true);
            _settings.Set("CurrentUserIsAdministrator",
                auth.Roles?.Any(r => r is "Administrator" or "HQ Super Administrator" or "Branch Administrator") == true);
            _settings.Set("CurrentUserCanChangePrintRules", auth.Policies?.SetPrintVoucherBeforeSaving ?? true);
            // Keys are stored comma-joined, so ["Sales","Stock"] becomes "Sales,Stock". When the
            // server sends no list, the key is removed so an earlier value does not remain.
            if (auth.AllowedReportKeys is { } reportKeys)
                _settings.Set("CurrentUserReportKeys", string.Join(",", reportKeys));
            else
                _settings.Remove("CurrentUserReportKeys");

            // A default company is the active company too.
            if (auth.DefaultCompanyId is { } defaultCompany)
            {
                _settings.Set("DefaultCompanyId", defaultCompany);
                _settings.Set("ActiveCompanyId", defaultCompany);
            }
            else
            {
                // Only the default is removed. ActiveCompanyId keeps whatever it held before.
                _settings.Remove("DefaultCompanyId");
            }

            _signedInUserId = auth.UserId.ToString();

            // A pending password reset holds until that password changes or the user
            // explicitly keeps it. A known default password is never one the user chose
            // and cannot be kept.
            if (auth.MustResetPassword || IsKnownDefaultPassword(Password))
            {
                StatusMessage = null;
                NewPassword = string.Empty;
                ConfirmNewPassword = string.Empty;
                PasswordPromptError = null;
                CanKeepPassword = !IsKnownDefaultPassword(Password);
                AccountName = _accountNameAtSignIn = auth.FullName ?? string.Empty;
                AccountEmail = DefaultCredentials.SignInName(auth.Email);
                ShowNewPassword = false;
                IsOpening = false;
                IsPasswordPromptOpen = true;
                return;
            }

            CompleteSignIn();
        }
        catch (Exception ex)
        {
            IsOpening = false;
            ErrorMessage = SignInError(ex);
            StatusMessage = null;
            // The database connection is wrong only when the server itself cannot be
            // reached - answering "wrong password" or "account is inactive" both mean
            // the server was reached, so the database link is fine.
            if (ex is not ApiException { StatusCode: < HttpStatusCode.InternalServerError })
                CanChangeDatabaseHere = true;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>The server's answer turned into plain English: a wrong password is the server "refusing", and blaming
    /// the server there has let users chase a connection problem that does not exist.</summary>
    private string SignInError(Exception ex)
    {
        if (ex is not ApiException api) return ErpApi.Friendly(ex);
        var detail = ErpApi.ExtractMessage(api.Details) ?? "Sign-in was refused.";
        if (api.StatusCode != HttpStatusCode.Unauthorized) return detail;

        // The trimmed entry is matched, ignoring case, against the built-in owner name both as
        // stored and as DefaultCredentials.SignInName renders it.
        var typed = Email.Trim();
        if ((string.Equals(typed, "owner@branorel.local", StringComparison.OrdinalIgnoreCase)
             || string.Equals(typed, DefaultCredentials.SignInName("owner@branorel.local"), StringComparison.OrdinalIgnoreCase))
            && detail.StartsWith("Invalid credentials", StringComparison.OrdinalIgnoreCase))
            return "The password for the built-in owner is not right. On a new database its first password is the one the setup wizard showed, and it had to be changed at the first sign-in. If your own owner account was created during setup, sign in with that user name or name instead. Forgotten? Use \"Can't sign in? Recover access\" below.";

        return detail.StartsWith("Invalid credentials", StringComparison.OrdinalIgnoreCase)
            ? "The user name or the password is not right. Check Caps Lock and try again - forgotten? Use \"Can't sign in? Recover access\" below."
            : detail;
    }

    private static bool IsKnownDefaultPassword(string password) => KnownDefaultPasswords.Contains(password, StringComparer.Ordinal);

    /// <summary>The password was set - what the sign in without the prompt does too: open the app window and close this one.</summary>
    private void CompleteSignIn()
    {
        CanChangeDatabaseHere = false;
        IsPasswordPromptOpen = false;
        OpeningTitle = "✓ Signed in";
        OpeningText = "Opening ElraTro...";
        IsOpening = true;
        StatusMessage = "Signed in - opening ElraTro...";
        if (!RememberPassword) Password = string.Empty;
        NewPassword = string.Empty;
        ConfirmNewPassword = string.Empty;
        LoginSucceeded?.Invoke();
    }

    /// <summary>
    /// Rules are checked in order and the first failure is returned. For example, "12345678" passes
    /// the length check but fails the letter rule. The match with the confirmation is checked last,
    /// so a short entry reports its length even when the two differ.
    /// </summary>
    private static string? ValidateNewPassword(string current, string next, string confirm)
    {
        if (string.IsNullOrEmpty(next)) return "Enter a new password.";
        if (next.Length < 8) return "The new password must be at least 8 characters.";
        if (!next.Any(char.IsLetter)) return "The new password must contain at least one letter.";
        if (!next.Any(char.IsDigit)) return "The new password must contain at least one number.";
        if (IsKnownDefaultPassword(next)) return "That is a default password. Choose your own.";
        if (string.Equals(next, current, StringComparison.Ordinal)) return "The new password must be different from the current one.";
        if (!string.Equals(next, confirm, StringComparison.Ordinal)) return "The two new passwords do not match.";
        return null;
    }

    /// <summary>Single spacing inside the name, without leading or trailing whitespace.</summary>
    private static string NormalizeName(string? name) =>
        string.Join(' ', (name ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Callers pass the normalized name, so the lengths count single spacing.
    /// </summary>
    private static string? ValidateName(string name) =>
        name.Length < 2 ? "Enter the name for this account (at least 2 characters)."
        : name.Length > 200 ? "The name is too long (200 characters at most)."
        : null;

    /// <summary>Saves the changed name before the password step.</summary>
    private async Task SaveNameIfChangedAsync()
    {
        var name = NormalizeName(AccountName);
        // Both sides are normalized, so an edit that only changes whitespace sends nothing to the
        // server.
        if (string.Equals(name, NormalizeName(_accountNameAtSignIn), StringComparison.Ordinal)) return;
        var saved = await _client.Auth.UpdateMyNameAsync(name);
        // Keeps the name the server returned, which becomes the new comparison base and the stored
        // full name.
        AccountName = _accountNameAtSignIn = saved;
        _settings.Set("CurrentUserFullName", saved);
    }

    [RelayCommand]
    public async Task ChangeDefaultPasswordAsync()
    {
        if (IsPasswordPromptBusy) return;
        // The name is checked first. Through ??, password errors show only once the name passes.
        PasswordPromptError = ValidateName(NormalizeName(AccountName)) ?? ValidateNewPassword(Password, NewPassword, ConfirmNewPassword);
        if (PasswordPromptError != null) return;
        IsPasswordPromptBusy = true;
        try
        {
            await SaveNameIfChangedAsync();
            // The name is saved before the password. If the password change then fails, the saved
            // name stays and _accountNameAtSignIn already matches it, so a retry does not resend
            // it.
            await _client.Auth.ChangePasswordAsync(Password, NewPassword);
            // The session now holds the new secret.
            Password = NewPassword;
            // The new password is stored, encrypted, only when remembering is on.
            if (RememberPassword)
            {
                var protected_ = Protect(Password);
                if (protected_ != null) _settings.Set("RememberedPassword", protected_);
            }
            // Removes this user's kept-password marker, since the password was changed.
            if (_signedInUserId != null) _settings.Remove("DefaultPasswordKept:" + _signedInUserId);
            CompleteSignIn();
        }
        catch (Exception ex)
        {
            PasswordPromptError = ex is ApiException api ? (ErpApi.ExtractMessage(api.Details) ?? ErpApi.Friendly(ex)) : ErpApi.Friendly(ex);
        }
        finally { IsPasswordPromptBusy = false; }
    }

    [RelayCommand]
    public async Task KeepDefaultPasswordAsync()
    {
        // Refused when CanKeepPassword is false, meaning the current password is a known default.
        if (IsPasswordPromptBusy || !CanKeepPassword) return;
        PasswordPromptError = ValidateName(NormalizeName(AccountName));
        if (PasswordPromptError != null) return;
        IsPasswordPromptBusy = true;
        try
        {
            await SaveNameIfChangedAsync();
            await _client.Auth.KeepCurrentPasswordAsync();
            // Records, per user id, that the current password was kept on purpose.
            if (_signedInUserId != null) _settings.Set("DefaultPasswordKept:" + _signedInUserId, true);
            CompleteSignIn();
        }
        catch (Exception ex)
        {
            PasswordPromptError = ex is ApiException api ? (ErpApi.ExtractMessage(api.Details) ?? ErpApi.Friendly(ex)) : ErpApi.Friendly(ex);
        }
        finally { IsPasswordPromptBusy = false; }
    }

    [RelayCommand]
    public async Task CancelPasswordPromptAsync()
    {
        // Closes the prompt without raising LoginSucceeded and ends the server session. Logout
        // errors are ignored, so the prompt closes even when that call fails.
        IsPasswordPromptOpen = false;
        PasswordPromptError = null;
        NewPassword = string.Empty;
        ConfirmNewPassword = string.Empty;
        try { await _client.Auth.LogoutAsync(); } catch { }
    }

    [RelayCommand]
    public void OpenAppUpdater() => RequestAppUpdate?.Invoke();

    [RelayCommand]
    public void OpenRecovery()
    {
        // Recovery is held back while the local server is still starting.
        if (IsStarting)
        {
            StatusMessage = "The local server is still starting - one moment...";
            return;
        }
        ErrorMessage = null;
        RequestRecovery?.Invoke();
    }

    [RelayCommand]
    public void OpenLicense() => RequestLicense?.Invoke();

    [RelayCommand]
    public async Task CheckForUpdatesAsync()
    {
        // Without an update service there is nothing to check, and no status message is shown.
        if (_updateService == null) return;

        IsUpdateChecking = true;
        UpdateStatusMessage = null;
        StatusMessage = "Checking for available updates...";
        try
        {
            var result = await _updateService.CheckForUpdatesAsync();
            _lastUpdateCheckResult = result;
            if (result.IsUpdateAvailable)
            {
                IsUpdateAvailable = true;
                AvailableVersion = result.LatestVersion;
                StatusMessage = "Update v" + result.LatestVersion + " is available!";
            }
            else
            {
                IsUpdateAvailable = false;
                // Reports AppVersion, which holds the update service's version when it supplied
                // one.
                StatusMessage = "You are using the latest version (v" + AppVersion + ").";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Update check failed: " + ex.Message;
        }
        finally
        {
            IsUpdateChecking = false;
        }
    }

    /// <summary>
    /// Runs once from the constructor. It reports a pending install problem, then records any
    /// available update without touching StatusMessage.
    /// </summary>
    private async Task CheckForUpdatesSilentlyAsync()
    {
        if (_updateService == null) return;
        try
        {
            // A previous update install that could not finish is reported here, where the user sees it.
            var problem = _updateService.LastInstallProblem();
            // Placed before the network check, so the problem is reported even if the check
            // throws.
            if (problem != null) UpdateStatusMessage = problem;

            var result = await _updateService.CheckForUpdatesAsync();
            _lastUpdateCheckResult = result;
            if (result.IsUpdateAvailable)
            {
                IsUpdateAvailable = true;
                AvailableVersion = result.LatestVersion;
            }
        }
        catch
        {
            // Silent - failure shouldn't block the login flow at startup.
        }
    }

    [RelayCommand]
    public async Task UpdateNowAsync()
    {
        if (_updateService == null) return;

        // Reuses the last check when it found an update. Otherwise it runs one visible check, and
        // gives up if that also finds nothing or fails.
        if (_lastUpdateCheckResult == null || !_lastUpdateCheckResult.IsUpdateAvailable)
        {
            await CheckForUpdatesAsync();
            if (_lastUpdateCheckResult == null || !_lastUpdateCheckResult.IsUpdateAvailable)
            {
                StatusMessage = "No update available to install.";
                return;
            }
        }

        IsUpdatingNow = true;
        UpdateProgress = 0;
        UpdateStatusMessage = "Fetching update package...";

        try
        {
            // Progress<int> posts its callback to the context it was created on, so the percentage
            // updates run on the UI thread when this command starts there.
            var progress = new Progress<int>(p =>
            {
                UpdateProgress = p;
                UpdateStatusMessage = $"Downloading update... {p}%";
            });

            var extractedPath = await _updateService.StageUpdateAsync(_lastUpdateCheckResult, progress);
            UpdateStatusMessage = "Launching installer and restarting...";

            // When this returns or throws, finally clears IsUpdatingNow and re-enables sign-in.
            _updateService.ApplyUpdateAndRestart(extractedPath, true);
        }
        catch (Exception ex)
        {
            UpdateStatusMessage = "Update failed: " + ex.Message;
        }
        finally
        {
            IsUpdatingNow = false;
        }
    }

    /// <summary>Validates the forgot dialog's second step - a blank answer, a short or mismatched password.</summary>
    internal static string? ValidateForgotReset(string answer, string next, string confirm)
    {
        if (string.IsNullOrWhiteSpace(answer)) return "Please provide the security answer.";
        if (next.Trim().Length < 6) return "New password must be at least 6 digits/characters.";
        if (!string.Equals(next, confirm, StringComparison.Ordinal)) return "Passwords do not match.";
        return null;
    }

    [RelayCommand]
    public void OpenForgot()
    {
        if (IsLoading || IsOpening) return;
        // Prefills the lookup with whatever is typed in the sign-in field, trimmed.
        ForgotIdentifier = (Email ?? string.Empty).Trim();
        ResetForgotStep();
        ForgotError = null;
        IsForgotOpen = true;
    }

    private void ResetForgotStep()
    {
        // Clearing the question makes ForgotQuestionFound false, which puts the dialog back on its
        // first step.
        ForgotAccountName = ForgotQuestion = null;
        ForgotAnswer = ForgotNewPassword = ForgotConfirmPassword = string.Empty;
    }

    [RelayCommand]
    public void CloseForgot()
    {
        // Closing is blocked while a lookup or reset is in flight.
        if (IsForgotBusy) return;
        ResetForgotStep();
        ForgotError = null;
        IsForgotOpen = false;
    }

    [RelayCommand]
    public async Task FindSecurityQuestionAsync()
    {
        if (IsForgotBusy) return;
        ForgotError = null;
        var identifier = (ForgotIdentifier ?? string.Empty).Trim();
        if (identifier.Length == 0) { ForgotError = "Please enter your Username or Email."; return; }

        IsForgotBusy = true;
        try
        {
            // Cleared before the lookup, so a failed search does not leave an earlier account's
            // question on screen.
            ResetForgotStep();
            var info = await _client.Auth.GetSecurityInfoAsync(identifier);
            if (!info.Found)
            {
                ForgotError = info.Message ?? "No account found matching this identifier.";
                return;
            }
            // An account can exist without a usable question. That case gets its own message
            // instead of showing a blank question.
            if (!info.HasSecurityQuestion || string.IsNullOrWhiteSpace(info.SecurityQuestion))
            {
                ForgotError = "No security question is configured for this account. Ask your administrator to reset your password - or, if you are the owner, use \"Can't sign in? Recover access\".";
                return;
            }

            ForgotAccountName = info.FullName;
            ForgotQuestion = info.SecurityQuestion;
        }
        catch (Exception ex)
        {
            ForgotError = ex is ApiException api ? (ErpApi.ExtractMessage(api.Details) ?? ErpApi.Friendly(ex)) : ErpApi.Friendly(ex);
        }
        finally
        {
            IsForgotBusy = false;
        }
    }

    [RelayCommand]
    public async Task ResetForgotPasswordAsync()
    {
        // Only runs once a question was found for the identifier.
        if (IsForgotBusy || !ForgotQuestionFound) return;
        ForgotError = ValidateForgotReset(ForgotAnswer, ForgotNewPassword, ForgotConfirmPassword);
        if (ForgotError != null) return;

        IsForgotBusy = true;
        try
        {
            // Trimmed the same way as in the lookup, and reused below as the next sign-in name.
            var identifier = ForgotIdentifier.Trim();
            await _client.Auth.ResetBySecurityQuestionAsync(identifier, ForgotAnswer, ForgotNewPassword);
            // The user name the question belonged to seeds the next sign-in; the old password must not linger.
            Email = identifier;
            Password = string.Empty;
            ErrorMessage = null;
            StatusMessage = "Password changed - sign in with your new password.";
            ResetForgotStep();
            IsForgotOpen = false;
        }
        catch (Exception ex)
        {
            ForgotAnswer = string.Empty; // a wrong answer must be entered anew
            ForgotError = ex is ApiException api ? (ErpApi.ExtractMessage(api.Details) ?? ErpApi.Friendly(ex)) : ErpApi.Friendly(ex);
        }
        finally
        {
            IsForgotBusy = false;
        }
    }

    // DPAPI user scope - protects remembered credentials to this Windows account only.
    // ProtectedData is Windows-only; on other OS the value stays cleared and the user types their password.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ElraTro.Login.v1");

    /// <summary>
    /// UTF-8 bytes are encrypted with DPAPI for the current Windows user, then Base64-encoded.
    /// Returns null off Windows or on any failure, and callers then remove the stored copy instead
    /// of saving it.
    /// </summary>
    private static string? Protect(string plain)
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return null;
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reverses Protect. Invalid Base64 or a failed decryption returns null instead of throwing.
    /// </summary>
    private static string? Unprotect(string cipher)
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return null;
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(cipher), Entropy, DataProtectionScope.CurrentUser));
        }
        catch
        {
            return null;
        }
    }
}
