/*
 * Turns the current license state from AppLicenseService into display text, colours and flags for
 * the license screen. Show re-projects that state after every command, and again whenever the
 * service raises Changed. Each command reports its outcome through Result. Activation can take two
 * steps when the server asks for a mobile OTP; the server's challenge id is kept between the two
 * calls. RunAsync and ActivateStepAsync return early while IsBusy is set, so a second click during
 * work is ignored. The mobile-device commands need the optional client and do nothing without it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Licensing;
using ElraTro.Licensing;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Licensing;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The screen that answers "is ElraTro licensed, and to whom" - first run on an unactivated PC, the trial,
/// and the everyday "Help - License" view.
/// </summary>
public partial class LicenseViewModel : ViewModelBase
{
    /// <summary>
    /// Show and CanClose read this service's Current state; every command ends by re-reading it.
    /// </summary>
    private readonly AppLicenseService _license;

    [ObservableProperty] private string _statusTitle = "Checking the license...";
    [ObservableProperty] private string _statusMessage = string.Empty;
    /// <summary>
    /// Neutral blue colours until the first Show replaces them with a state-specific pair.
    /// </summary>
    [ObservableProperty] private string _statusBackground = "#EFF6FF";
    [ObservableProperty] private string _statusForeground = "#1D4ED8";

    /// <summary>Whether the screen may be closed - false while activation is still required and enforcement is on.</summary>
    public bool CanClose => !AppLicenseService.Enforce || _license.Current.IsUsable;

    /// <summary>
    /// Show uses this to choose the message suffix for an unusable license.
    /// </summary>
    public bool EnforcementOff => !AppLicenseService.Enforce;

    [ObservableProperty] private bool _hasLicense;
    [ObservableProperty] private bool _isTrial;
    [ObservableProperty] private string _customer = "-";
    [ObservableProperty] private string _edition = "-";
    [ObservableProperty] private string _limits = "-";
    [ObservableProperty] private string _validUntil = "-";
    [ObservableProperty] private string _supportUntil = "-";
    [ObservableProperty] private string _licenseKey = "-";
    /// <summary>
    /// Taken once from the machine name; Show does not update it.
    /// </summary>
    [ObservableProperty] private string _computer = System.Environment.MachineName;
    [ObservableProperty] private string _lastConfirmed = "-";

    /// <summary>A new license / activation key typed by the customer.</summary>
    [ObservableProperty] private string _newKey = string.Empty;

    /// <summary>The contact details for the trial / activation - the vendor sees who holds each seat.</summary>
    [ObservableProperty] private string _contactName = string.Empty;
    [ObservableProperty] private string _contactPhone = string.Empty;
    [ObservableProperty] private string _contactEmail = string.Empty;

    /// <summary>The code for offline activation - shown and copyable.</summary>
    [ObservableProperty] private string _machineCode = string.Empty;
    [ObservableProperty] private bool _showOffline;

    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// Null hides the result banner; Result sets the text and its colour pair together.
    /// </summary>
    [ObservableProperty] private string? _resultMessage;
    [ObservableProperty] private bool _resultIsError;
    [ObservableProperty] private string _resultBackground = "#DCFCE7";
    [ObservableProperty] private string _resultForeground = "#166534";

    /// <summary>Two-step release arms a confirmation - releasing frees the seat for another PC and stops ElraTro here.</summary>
    [ObservableProperty] private bool _confirmRelease;

    /// <summary>Two-factor activation step: a mobile OTP is required before the PC can be activated.</summary>
    [ObservableProperty] private bool _otpPending;
    [ObservableProperty] private string _otpCode = string.Empty;
    [ObservableProperty] private string _otpPrompt = string.Empty;

    [ObservableProperty] private bool _showMobileDevices;
    [ObservableProperty] private string _mobileUsage = string.Empty;
    [ObservableProperty] private string? _mobileMessage;

    public ObservableCollection<MobileDeviceRow> MobileDevices { get; } = new();

    /// <summary>
    /// Challenge id returned by the server when an OTP is required; it is sent back with the typed
    /// OTP and cleared on a fresh activation, on a resend and on success.
    /// </summary>
    private string? _challengeId;
    private readonly IElraTroClient? _client;

    public event Action? RequestClose;
    public event Action? RequestSupport;

    public LicenseViewModel(AppLicenseService license, IElraTroClient? client = null)
    {
        _client = client;
        _license = license;
        // The handler posts Show to the Avalonia UI dispatcher, so bound properties update on the
        // UI thread whichever thread raises Changed.
        _license.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(Show);
    }

    /// <summary>Re-reads the saved state, then asks the server to confirm it.</summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // Check runs on the thread pool, and the local state is shown before the server
            // round-trip in RefreshAsync.
            await Task.Run(_license.Check);
            Show();
            // Passes false here, while the Check online command passes true.
            await _license.RefreshAsync(false);
        }
        catch
        {
            // The screen still opens.
        }
        finally
        {
            IsBusy = false;
            // Runs even if the refresh threw, so the screen shows whatever state the service ended
            // with.
            Show();
        }
    }

    [RelayCommand]
    public async Task LoadMobileDevicesAsync()
    {
        // Without a client there is no server to ask, so the list stays hidden.
        if (_client == null) return;

        ShowMobileDevices = true;
        MobileMessage = "Loading...";
        try
        {
            ShowMobile(await MobileDevicesApi.GetMobileDevicesAsync(_client));
        }
        catch (Exception ex)
        {
            MobileMessage = $"Could not load the mobile devices: {ErpApi.Friendly(ex)}";
        }
    }

    [RelayCommand]
    public async Task RemoveMobileDeviceAsync(MobileDeviceRow? row)
    {
        if (_client == null || row == null) return;
        try
        {
            ShowMobile(await MobileDevicesApi.RemoveMobileDeviceAsync(_client, row.Id));
            // Set after ShowMobile, so it replaces the "no phone" text that ShowMobile may have
            // set.
            MobileMessage = $"{row.Name} removed - its place is free.";
        }
        catch (Exception ex)
        {
            MobileMessage = ErpApi.Friendly(ex);
        }
    }

    [RelayCommand]
    public async Task AllowMobileDeviceAsync(MobileDeviceRow? row)
    {
        if (_client == null || row == null) return;
        try
        {
            ShowMobile(await MobileDevicesApi.AllowMobileDeviceAsync(_client, row.Id));
            MobileMessage = $"{row.Name} may sign in again.";
        }
        catch (Exception ex)
        {
            MobileMessage = ErpApi.Friendly(ex);
        }
    }

    private void ShowMobile(MobileDevicesDto d)
    {
        // Builds the usage line from the limit, the count in use and the server's limit text.
        MobileUsage = MobileDeviceUsage.Line(d.Limit, d.InUse, d.LimitText);
        MobileDevices.Clear();
        foreach (var device in d.Devices) MobileDevices.Add(new MobileDeviceRow(device));
        // Null clears the message when at least one device is listed.
        MobileMessage = d.Devices.Count == 0 ? "No phone has signed in with the app yet." : null;
    }

    private void Show()
    {
        // A count of zero or less means no limit; Limit(0, "users") gives "unlimited users", and
        // Limit(5, "PC(s)") gives "5 PC(s)".
        string Limit(int n, string what) => n <= 0 ? $"unlimited {what}" : $"{n} {what}";

        var check = _license.Current;
        var info = check.License;
        // Saved license data alone is not enough; the state must also be something other than
        // NotActivated.
        HasLicense = info != null && check.State != LicenseState.NotActivated;
        IsTrial = info?.IsTrial ?? false;
        Customer = info?.Customer ?? "-";
        Edition = info == null ? "-" : info.IsTrial ? "Trial" : info.Edition;
        // An edition is built only for a paid license, so a trial falls through to the itemised
        // limits.
        var ed = info == null || info.IsTrial
            ? null
            : LicenseEdition.From(info.EditionCode, info.Edition, info.MaxMachines, info.MaxWebUsers,
                info.MaxMobileDevices);
        // With an edition, its summary is used and a branch count is added only if it is above
        // zero; for example, MaxBranches 3 appends "  ·  3 branch(es)".
        Limits = info == null
            ? "-"
            : ed != null
                ? ed.Summary + (info.MaxBranches > 0 ? $"  ·  {info.MaxBranches} branch(es)" : "")
                : $"{Limit(info.MaxMachines, "PC(s)")}  ·  {Limit(info.MaxBranches, "branches")}  ·  {Limit(info.MaxUsers, "users")}  ·  {Limit(info.MaxCompanies, "companies")}"
                  + MobileDeviceUsage.LimitSuffix(info.MaxMobileDevices);

        // A missing end date reads "Perpetual"; a null or negative DaysLeft is shown as 0 days
        // left.
        ValidUntil = info == null
            ? "-"
            : info.ValidUntilUtc is { } until
                ? $"{until.ToLocalTime():dd-MMM-yyyy}  ({Math.Max(0, check.DaysLeft ?? 0)} days left)"
                : "Perpetual";
        SupportUntil = info?.SupportUntilUtc is { } support ? support.ToLocalTime().ToString("dd-MMM-yyyy") : "-";
        // Trials show no key; paid keys are masked.
        LicenseKey = info == null || info.IsTrial ? "-" : Mask(info.LicenseKey);
        LastConfirmed = info == null
            ? "-"
            : $"{info.IssuedAtUtc.ToLocalTime():dd-MMM-yyyy HH:mm}  (works offline until {info.RefreshBeforeUtc.ToLocalTime():dd-MMM-yyyy})";

        (StatusTitle, StatusBackground, StatusForeground) = check.State switch
        {
            LicenseState.Valid => IsTrial && check.DaysLeft <= 3
                    ? ("Trial ending soon", "#FEF3C7", "#92400E")
                    : !IsTrial && check.DaysLeft <= 15
                        ? ("License ending soon", "#FEF3C7", "#92400E")
                        : (IsTrial ? "Free trial active" : "Licensed", "#DCFCE7", "#166534"),
            LicenseState.NotActivated => ("Not activated", "#FEF3C7", "#92400E"),
            LicenseState.Offline => ("Needs to check in online", "#FEF3C7", "#92400E"),
            _ => ("License problem", "#FEE2E2", "#991B1B"),
        };
        // In the status switch above, a nullable comparison with a null DaysLeft is false, so a
        // Valid license without an end date stays green. A trial with 3 or fewer days left, or a
        // paid license with 15 or fewer, turns amber.
        StatusMessage = check.Message
                        + (EnforcementOff && !check.IsUsable
                            ? "  (ElraTro keeps working for now.)"
                            : !check.IsUsable
                                ? "  Activate this PC (or start the free trial) to continue using ElraTro."
                                : string.Empty);
        // CanClose is computed rather than stored, so the view has to be told it may have changed.
        OnPropertyChanged(nameof(CanClose));
    }

    [RelayCommand]
    private Task CheckOnlineAsync() => RunAsync(() => _license.RefreshAsync(true), "License confirmed with the server.");

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // A fresh activation drops any old challenge, so the server starts a new one.
        _challengeId = null;
        OtpPending = false;
        await ActivateStepAsync(null);
    }

    [RelayCommand]
    private async Task VerifyOtpAsync()
    {
        // Only digits are counted, so "123 456" passes; the code is still passed on exactly as
        // typed.
        if (OtpCode.Count(char.IsDigit) != 6)
        {
            Result("Enter the 6-digit OTP sent to the registered mobile.", true);
            return;
        }
        await ActivateStepAsync(OtpCode);
    }

    [RelayCommand]
    private async Task ResendOtpAsync()
    {
        // Clears the challenge and the typed code but leaves OtpPending as it is until the server
        // answers.
        _challengeId = null;
        OtpCode = string.Empty;
        await ActivateStepAsync(null);
    }

    private async Task ActivateStepAsync(string? otp)
    {
        // Ignores the click while other licensing work is running.
        if (IsBusy) return;
        IsBusy = true;
        ResultMessage = null;
        try
        {
            var r = await Task.Run(() => _license.ActivateAsync(NewKey, ContactName, ContactPhone, ContactEmail, _challengeId, otp));
            if (r.Error == null)
            {
                Result("Activated on this PC.", false);
                NewKey = string.Empty;
                OtpPending = false;
                OtpCode = string.Empty;
                _challengeId = null;
                return;
            }

            // The server wants an OTP instead of activating, either on the first request or after
            // a rejected code.
            if (r.OtpRequired)
            {
                // First tap (challenge==null): the mobile has just been sent an OTP - move to the code step.
                _challengeId = r.ChallengeId;
                OtpPending = true;
                // Clears the code only when a new challenge starts from the first step; after a
                // rejected OTP the typed code stays for correction.
                if (r.ChallengeId != null && otp == null) OtpCode = string.Empty;
                // With no challenge id the user cannot retry with a code and must ask for a new
                // OTP.
                OtpPrompt = r.ChallengeId != null
                    ? $"Enter the OTP sent to {r.MaskedMobile ?? "the registered mobile"}."
                    : "Ask for a new OTP.";
                // Red when a typed OTP was rejected or no challenge came back; the first "OTP
                // sent" notice is shown in green.
                Result(r.Error, otp != null || r.ChallengeId == null);
                return;
            }

            Result(r.Error, true);
        }
        catch (Exception ex)
        {
            Result(ex.Message, true);
        }
        finally
        {
            IsBusy = false;
            // Re-projects the service state after success, failure or an exception alike.
            Show();
        }
    }

    [RelayCommand]
    private Task StartTrialAsync()
    {
        // The phone must contain at least 10 digits, counted anywhere in the text; for example,
        // "(555) 123-4567" has 10 and passes.
        if (string.IsNullOrWhiteSpace(ContactName) || ContactPhone.Count(char.IsDigit) < 10)
        {
            Result("Enter your name and mobile number to start the trial.", true);
            return Task.CompletedTask;
        }

        return RunAsync(
            () => _license.StartTrialAsync(ContactName, ContactPhone, ContactEmail),
            "Free trial started.");
    }

    [RelayCommand]
    private async Task ReleaseAsync()
    {
        // The first click only arms the confirmation and shows a warning; the second click
        // performs the release.
        if (!ConfirmRelease)
        {
            ConfirmRelease = true;
            Result("Click \"Release this PC\" again to confirm. ElraTro stops working here until it is activated again.", true);
            return;
        }

        // Disarms before running, so after a failed release the next attempt again needs two
        // clicks.
        ConfirmRelease = false;
        await RunAsync(_license.DeactivateAsync, "This PC was released - the seat is free for another computer.");
    }

    [RelayCommand]
    private async Task ShowMachineCodeAsync()
    {
        ShowOffline = true;
        // The code is built from the current contact details off the UI thread.
        MachineCode = await Task.Run(() => _license.MachineCode(ContactName, ContactPhone, ContactEmail));
    }

    [RelayCommand]
    private async Task CopyMachineCodeAsync()
    {
        // Generates the code first if it has never been shown.
        if (string.IsNullOrEmpty(MachineCode)) await ShowMachineCodeAsync();
        // The success notice appears only when the clipboard helper reports success.
        if (await ClipboardHelper.SetTextAsync(MachineCode))
            Result("Machine code copied - send it to ElraTro support.", false);
    }

    [RelayCommand]
    private async Task LoadLicenseFileAsync()
    {
        var path = await FileDialogs.OpenAsync(
            "Load the ElraTro license file", "License file", ["lic"]);
        // A cancelled dialog returns null and changes nothing.
        if (path == null) return;

        // LoadFile is synchronous; wrapping its result in Task.FromResult fits RunAsync, which
        // still runs the call on the thread pool.
        await RunAsync(() => Task.FromResult(_license.LoadFile(path)), "License file loaded.");
    }

    [RelayCommand]
    private void OpenSupport() => RequestSupport?.Invoke();

    [RelayCommand]
    private void Close()
    {
        // While activation is required under enforcement, the close request is ignored.
        if (CanClose) RequestClose?.Invoke();
    }

    /// <summary>Runs a line of licensing work off the UI thread and reports the result in plain words.</summary>
    private async Task RunAsync(Func<Task<string?>> action, string success)
    {
        if (IsBusy) return;
        IsBusy = true;
        ResultMessage = null;
        try
        {
            // A null result means success; any string is the error to show.
            var error = await Task.Run(action);
            Result(error ?? success, error != null);
            // Clears the typed key only after a successful step.
            if (error == null) NewKey = string.Empty;
        }
        catch (Exception ex)
        {
            Result(ex.Message, true);
        }
        finally
        {
            IsBusy = false;
            Show();
        }
    }

    private void Result(string message, bool error)
    {
        ResultMessage = message;
        ResultIsError = error;
        // Red pair for errors and green pair for success, the same colours Show uses for those
        // states.
        ResultBackground = error ? "#FEE2E2" : "#DCFCE7";
        ResultForeground = error ? "#991B1B" : "#166534";
    }

    /// <summary>Shows the start and the end of an activation key; the middle - the signature part - is hidden.</summary>
    private static string Mask(string key)
    {
        if (key.Length <= 10) return key;
        // Keeps the first 10 and last 6 characters and replaces the middle with bullets; a
        // 30-character key shows 10 characters, 14 bullets and 6 characters.
        return key[..10] + new string('•', Math.Max(0, key.Length - 16)) + key[^6..];
    }
}
