/*
 * Runs a four-step wizard held in Step: pick a proof factor, enter the OTP or PIN, act on the
 * grant, then show the result. ContinueAsync may send an OTP, and VerifyAsync checks the grant
 * locally and keeps it in _grant. SaveNewPasswordAsync or OpenSupportAccessAsync then spends that
 * grant. Every request is built by NewRequest and carries the shared _nonce, and IsBusy stops any
 * command from starting while another is running. Close wipes the secrets and raises Closed with
 * the reset account's sign-in name, if there is one.
 */
using System.Collections.ObjectModel;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.Auth.Commands;
using BranoRel.Application.Features.SupportAccess;
using ElraTro.Licensing;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Forgot the owner password of an ElraTro installation. The installation's licence
/// is the identity, proven by one of two factors:
///
///   1. An OTP sent to the licence's registered mobile number.
///   2. A recovery PIN from ElraTro support.
///
/// Verifying the factor returns a signed grant. It is checked here, then spent on the
/// chosen action: resetting the owner password or opening a support session.
/// </summary>
public partial class AccessRecoveryViewModel : ViewModelBase, IKeyboardScreen
{
    private readonly IElraTroClient _client;
    private readonly AppLicenseService _license;
    /// <summary>
    /// Serialized grant, set only after local verification in VerifyAsync and cleared when it is
    /// spent or on Close. The step 3 commands do nothing while it is null.
    /// </summary>
    private string? _grant;
    /// <summary>
    /// Challenge returned by the OTP send. An OTP verify needs it, and ContinueAsync clears it.
    /// </summary>
    private string? _challengeId;
    /// <summary>
    /// Sent with every request and checked against the returned grant. Only ContinueAsync replaces
    /// it, so a resent OTP stays in the same attempt.
    /// </summary>
    private string _nonce = RecoveryCodec.NewNonce();

    public AccessRecoveryViewModel(IElraTroClient client, AppLicenseService license)
    {
        _client = client;
        _license = license;
    }

    /// <summary>
    /// Non-null only when the configured licence server is the test server, which gives the view a
    /// warning to show.
    /// </summary>
    public string? ServerNote => LicenseEndpoints.UsesTestServer(LicenseEndpoints.LicenseServer)
        ? "Test mode: this PC uses the test licence server " + LicenseEndpoints.LicenseServer.TrimEnd('/') + " - start Start-Test-License-Server.bat first, or run Stop-Test-License-Server.bat to use the real licence server."
        : null;

    [ObservableProperty] private int _step = 1;
    /// <summary>
    /// The Is* flags are computed from Step, so their change notices are raised here. Any new step
    /// flag has to be added to this list.
    /// </summary>
    partial void OnStepChanged(int value)
    {
        foreach (var name in new[] { nameof(IsStep1), nameof(IsStep2), nameof(IsStep3Reset), nameof(IsStep3Support), nameof(IsDone) })
            OnPropertyChanged(name);
    }

    public bool IsStep1 => Step == 1;
    public bool IsStep2 => Step == 2;
    public bool IsStep3Reset => Step == 3 && ResetPassword;
    public bool IsStep3Support => Step == 3 && !ResetPassword;
    public bool IsDone => Step == 4;

    /// <summary>Reset the owner password, or open a time-boxed support session.</summary>
    [ObservableProperty] private bool _resetPassword = true;
    /// <summary>
    /// Step 3's two screens also depend on ResetPassword, so the step flags are re-announced along
    /// with the inverse property.
    /// </summary>
    partial void OnResetPasswordChanged(bool value)
    {
        OnPropertyChanged(nameof(OpenSupport));
        OnStepChanged(Step);
    }

    /// <summary>
    /// Inverse of ResetPassword, so each of the two options can bind its own boolean.
    /// </summary>
    public bool OpenSupport { get => !ResetPassword; set => ResetPassword = !value; }

    /// <summary>
    /// The same text goes in the request and is passed to RecoveryCodec.Problem, so a grant issued
    /// for the other action is rejected.
    /// </summary>
    private string Purpose => ResetPassword ? "ResetOwnerPassword" : "OpenSupportAccess";

    // ---- Step 1 - proof factor -------------------------------------------------

    /// <summary>True: OTP to the registered mobile. False: recovery PIN from support.</summary>
    [ObservableProperty] private bool _useOtp = true;
    /// <summary>
    /// UsePin and CanResendOtp are derived from UseOtp and would go stale in the view without these
    /// notices.
    /// </summary>
    partial void OnUseOtpChanged(bool value)
    {
        OnPropertyChanged(nameof(UsePin));
        OnPropertyChanged(nameof(CanResendOtp));
    }

    public bool UsePin { get => !UseOtp; set => UseOtp = !value; }
    [ObservableProperty] private string _otp = string.Empty;
    [ObservableProperty] private string _pin = string.Empty;
    [ObservableProperty] private string? _maskedMobile;

    // ---- Step 3 - what to do once verified -------------------------------------

    public ObservableCollection<RecoveryOwnerDto> Owners { get; } = new();
    [ObservableProperty] private RecoveryOwnerDto? _selectedOwner;
    [ObservableProperty] private string _newPassword = string.Empty;
    [ObservableProperty] private string _confirmPassword = string.Empty;
    [ObservableProperty] private bool _showPassword;
    /// <summary>
    /// Clearing the password also turns off the show-password toggle.
    /// </summary>
    partial void OnNewPasswordChanged(string value) { if (string.IsNullOrEmpty(value)) ShowPassword = false; }

    /// <summary>Support access window, in hours.</summary>
    public IReadOnlyList<int> HourChoices { get; } = new[] { 1, 2, 4, 8 };
    [ObservableProperty] private int _supportHours = 2;

    [ObservableProperty] private string? _supportPassword;

    // ---- Step 4 - done ---------------------------------------------------------

    [ObservableProperty] private string? _doneMessage;
    private string? _doneEmail;
    public event Action<string?>? Closed;

    /// <summary>
    /// CanResendOtp depends on IsBusy, so it is refreshed through the generated hook for _isBusy.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanResendOtp));
    public bool CanResendOtp => UseOtp && !IsBusy;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _info;

    /// <summary>A recovery request for this PC's licence, or null (with an error) when there is none.</summary>
    private RecoveryRequest? NewRequest()
    {
        // Refreshes the licence state before reading it. A request needs both the signed licence
        // and the current licence, and without them Error is set and null returned.
        _license.Check();
        var signed = _license.Signed;
        if (signed == null || _license.Current.License == null)
        {
            Error = "This PC has no ElraTro licence or trial, so access cannot be recovered through the licence server. Call ElraTro support.";
            return null;
        }
        return new RecoveryRequest
        {
            License = signed,
            Machine = _license.Machine,
            Nonce = _nonce,
            Purpose = Purpose,
            AppVersion = _license.AppVersion
        };
    }

    [RelayCommand]
    public async Task ContinueAsync()
    {
        if (IsBusy) return;
        Info = Error = null;
        _grant = _challengeId = null;
        // Any OTP or grant from an earlier attempt would fail the nonce check now, which is why
        // the challenge and grant are cleared as well.
        _nonce = RecoveryCodec.NewNonce();          // a fresh attempt, a fresh nonce
        Otp = Pin = string.Empty;

        if (UseOtp)
        {
            // An OTP attempt moves to step 2 only if an OTP was actually sent. A failed send stays
            // on step 1 with its error shown.
            if (await SendOtpAsync()) Step = 2;
        }
        else Step = 2;                              // nothing to send for a PIN
    }

    [RelayCommand]
    public async Task ResendOtpAsync()
    {
        // Unlike ContinueAsync, this keeps the nonce and replaces only the challenge.
        if (IsBusy) return;
        Error = Info = null;
        await SendOtpAsync();
    }

    /// <summary>Asks the licence server to send an OTP. True when one was sent.</summary>
    private async Task<bool> SendOtpAsync()
    {
        var req = NewRequest();
        if (req == null) return false;

        IsBusy = true;
        try
        {
            // The server call runs on a worker thread so the UI stays responsive.
            var response = await Task.Run(() => RecoveryApi.RequestAsync(LicenseEndpoints.LicenseServer, req));
            if (response.OtpRequired && response.Error == null && !string.IsNullOrEmpty(response.ChallengeId))
            {
                _challengeId = response.ChallengeId;
                MaskedMobile = response.MaskedMobile;
                // Minutes are rounded down but never shown as zero: 300 seconds shows 5, and 45
                // seconds gives 0, which is raised to 1.
                Info = $"An OTP was sent to the licence's registered mobile {response.MaskedMobile}. It is valid for {Math.Max(1, response.OtpExpiresInSeconds / 60)} minute(s).";
                return true;
            }
            // Reached when the server reports an error, does not ask for an OTP, or returns no
            // challenge id.
            Error = response.Error ?? "The OTP could not be sent. Try again, or use a recovery PIN from ElraTro support.";
            return false;
        }
        finally { IsBusy = false; }
    }
    [RelayCommand]
    public async Task VerifyAsync()
    {
        if (IsBusy) return;
        Info = Error = null;

        var req = NewRequest();
        if (req == null) return;

        if (UseOtp)
        {
            if (string.IsNullOrEmpty(_challengeId)) { Error = "Ask for an OTP first."; return; }
            // Only digit characters are counted, and the OTP is sent exactly as typed.
            if (Otp.Count(char.IsDigit) != 6) { Error = "Enter the 6-digit OTP."; return; }
            req.ChallengeId = _challengeId;
            req.Otp = Otp;
        }
        else
        {
            if (Pin.Count(char.IsDigit) != 8) { Error = "Enter the 8-digit recovery PIN from ElraTro support."; return; }
            // Method is set only for a PIN, so an OTP request leaves it at the request's default.
            req.Method = "pin";
            req.Pin = Pin;
        }

        IsBusy = true;
        try
        {
            var response = await Task.Run(() => RecoveryApi.RequestAsync(LicenseEndpoints.LicenseServer, req));
            // No grant means verification failed. The challenge is refreshed from the response, so
            // the user can correct the OTP without sending a new one.
            if (response.Grant == null)
            {
                // A wrong OTP leaves the challenge usable - keep it.
                if (response.OtpRequired) _challengeId = response.ChallengeId;
                Error = response.Error ?? "Not verified. Try again.";
                return;
            }

            // Belt and braces: the grant is bound to this machine, this licence and
            // this attempt, and it must be for what was chosen - not trusted just
            // because the server sent it.
            var problem = RecoveryCodec.Problem(RecoveryCodec.Verify(response.Grant, LicensePublicKey.Parameters), _license.Current.License!,
                _license.Machine, Purpose, DateTime.UtcNow, _nonce);
            // Problem returns null when the grant's signature, licence, machine, purpose, time and
            // nonce all match, and otherwise a message that stops the flow here.
            if (problem != null) { Error = problem; return; }

            _grant = LicenseCodec.Serialize(response.Grant);
            // The entered codes are cleared once the grant is accepted.
            Otp = Pin = string.Empty;

            if (ResetPassword)
            {
                var owners = await ErpApi.PostAsync<List<RecoveryOwnerDto>>(_client.HttpClient,
                    "api/v1/auth/recovery/owners", new { grant = _grant });
                Owners.Clear();
                foreach (var o in owners) Owners.Add(o);
                SelectedOwner = Owners.FirstOrDefault();
                // With no owners the wizard stays on step 2 showing this error, although _grant is
                // already set.
                if (Owners.Count == 0) { Error = "This installation has no owner account. Open support access instead, so ElraTro support can help."; return; }
            }

            // Support access needs no owner list, so that path reaches step 3 straight after
            // verification.
            Step = 3;
        }
        catch (Exception ex) { Error = Message(ex); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    public async Task SaveNewPasswordAsync()
    {
        if (IsBusy || _grant == null) return;
        Error = null;

        if (SelectedOwner == null) { Error = "Choose the owner account."; return; }
        // For example, "abcdefg1" passes, while "abcdefgh" fails (no digit) and "abc1" fails (too
        // short).
        if (NewPassword.Length < 8 || !NewPassword.Any(char.IsLetter) || !NewPassword.Any(char.IsDigit))
        { Error = "The new password must be at least 8 characters, with a letter and a number."; return; }
        // Ordinal comparison, so the match is case-sensitive and byte-exact.
        if (!string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal))
        { Error = "The two passwords do not match."; return; }

        IsBusy = true;
        try
        {
            var result = await ErpApi.PostAsync<RecoveryOwnerDto>(_client.HttpClient,
                "api/v1/auth/recovery/reset-owner", new { grant = _grant, userId = SelectedOwner.UserId, newPassword = NewPassword });

            // Cleared only after the call succeeds. If it throws, the grant stays and the user can
            // try again.
            _grant = null;                          // a grant is spent on use
            NewPassword = ConfirmPassword = string.Empty;
            DoneMessage = $"The password of {result.FullName} (user name: {result.SignIn}) has been changed. Sign in with the new password.";
            // Kept for Close, which passes it to Closed. The support path leaves it null.
            _doneEmail = result.SignIn;
            Step = 4;
        }
        catch (Exception ex) { Error = Message(ex); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    public async Task OpenSupportAccessAsync()
    {
        if (IsBusy || _grant == null) return;
        Error = null;

        IsBusy = true;
        try
        {
            var grant = await ErpApi.PostAsync<SupportAccessGrantDto>(_client.HttpClient,
                "api/v1/auth/recovery/support-access", new { grant = _grant, hours = SupportHours });

            _grant = null;
            SupportPassword = grant.OneTimePassword;
            // The closing time is shown in local time in 12-hour format.
            DoneMessage = $"Support access is open until {grant.OpenUntilUtc.ToLocalTime():hh:mm tt}. Read the sign-in name '{grant.SignInName}' and this one-time password " +
                          "to ElraTro support while you are on the call with them. It is shown only once.";
            Step = 4;
        }
        catch (Exception ex) { Error = Message(ex); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    public void Back()
    {
        if (IsBusy) return;
        Error = Info = null;
        // Only step 2 goes back a step. From step 1, 3 or 4, Back closes the wizard.
        if (Step == 2) Step = 1;
        else Close();
    }

    [RelayCommand]
    public void Close()
    {
        // Runs on every exit path, wiping the grant, the one-time password and all entered secrets
        // before the owner is notified.
        _grant = null;
        SupportPassword = null;
        Otp = Pin = ConfirmPassword = NewPassword = string.Empty;
        Closed?.Invoke(_doneEmail);
    }

    /// <summary>
    /// An API error shows the server's detail message when one can be extracted. Any other
    /// exception gets a friendly generic text.
    /// </summary>
    private static string Message(Exception ex) => ex is ApiException api
        ? ErpApi.ExtractMessage(api.Details) ?? api.Message
        : ErpApi.Friendly(ex);

    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        // Escape acts as Back unless a call is running. Returning true marks the key as handled.
        if (key == Key.Escape && !IsBusy) { Back(); return true; }
        return false;
    }
}
