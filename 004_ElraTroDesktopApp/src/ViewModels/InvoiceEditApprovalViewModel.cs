/*
 * Turns a request to change a saved invoice into an awaited yes or no. RequestAsync stores the
 * company and voucher ids and asks the server for the approval status. If no approval is needed,
 * or it was already given, RequestAsync returns true at once. Otherwise Show fills the overlay and
 * WaitAsync returns a task that stays pending. The password and one-time-code commands reuse the
 * stored ids and pass the server's reply to Done, which completes that task with true, while
 * Cancel completes it with false, so RequestAsync must run before any command.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.Vouchers.EditApproval;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Your manager must approve before an invoice that is in the register is
/// changed, cancelled or deleted - they sign in themselves, or read out a code
/// sent to them. Ask a question and wait: it opens an overlay with the
/// manager's password or one-time-code flow and returns whether the edit was
/// approved, so whichever screen is closing simply stays open on a No.
/// </summary>
public partial class InvoiceEditApprovalViewModel : ObservableObject
{
    private readonly IElraTroClient _client;
    private Guid _companyId;
    private Guid _voucherId;
    /// <summary>
    /// Pending answer of the current request; it is completed by Done, by Cancel, or with false by
    /// the next WaitAsync.
    /// </summary>
    private TaskCompletionSource<bool>? _answer;

    public InvoiceEditApprovalViewModel(IElraTroClient client)
    {
        _client = client;
    }

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _title = "Manager's approval";
    [ObservableProperty] private string _intro = string.Empty;
    [ObservableProperty] private bool _canUsePassword;
    [ObservableProperty] private bool _canUseOtp;

    public ObservableCollection<InvoiceEditManagerDto> Managers { get; } = new();

    [ObservableProperty] private InvoiceEditManagerDto? _selectedManager;
    [ObservableProperty] private string _managerLogin = string.Empty;
    [ObservableProperty] private string _managerPassword = string.Empty;

    /// <summary>
    /// Every change of the sent-code text also raises a change for OtpSent, which is derived from
    /// it.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(OtpSent))] private string? _otpSentText;
    [ObservableProperty] private string _otp = string.Empty;
    public bool OtpSent => !string.IsNullOrEmpty(OtpSentText);

    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _isError;

    /// <summary>Return true once the voucher may be changed - approved, or none is required.</summary>
    public async Task<bool> RequestAsync(Guid companyId, Guid voucherId)
    {
        _companyId = companyId;
        _voucherId = voucherId;

        InvoiceEditApprovalStatusDto status;
        try
        {
            status = await _client.Vouchers.GetEditApprovalAsync(companyId, voucherId);
        }
        catch (Exception ex)
        {
            // A failed check still opens the overlay with the error, but without a manager list,
            // and the caller waits for the user instead of getting an exception.
            Show(null);
            SetMessage("Could not check the approval: " + ErpApi.Friendly(ex), true);
            return await WaitAsync();
        }

        // Returns without opening the overlay, so the caller carries on at once.
        if (!status.Required || status.Approved) return true;

        Show(status);
        return await WaitAsync();
    }

    /// <summary>Whether changing the voucher would need a manager's approval.</summary>
    public async Task<bool> IsRequiredAsync(Guid companyId, Guid voucherId)
    {
        try
        {
            var status = await _client.Vouchers.GetEditApprovalAsync(companyId, voucherId);
            // Unlike RequestAsync, a failed check counts here as not required, and nothing is
            // shown.
            return status.Required && !status.Approved;
        }
        catch { return false; }
    }

    // ----- Plumbing -----

    private Task<bool> WaitAsync()
    {
        // An earlier unanswered request is completed with false, so its caller is not left waiting
        // forever.
        _answer?.TrySetResult(false);
        // RunContinuationsAsynchronously keeps the awaiting caller from running inline inside
        // TrySetResult, which is called from Done or Cancel.
        _answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _answer.Task;
    }

    private void Show(InvoiceEditApprovalStatusDto? status)
    {
        // Clears the inputs so that a password or code typed for an earlier invoice does not carry
        // over.
        ManagerLogin = ManagerPassword = Otp = string.Empty;
        // Comparing with true also covers a null status, which leaves no sent-code text.
        OtpSentText = status?.OtpPending == true
            ? "Code already sent to " + status.OtpSentTo + "."
            : null;

        Managers.Clear();
        if (status is not null)
        {
            foreach (var manager in status.Managers) Managers.Add(manager);
            // Managers with a mobile can receive a code, so they are preferred. For [A without
            // mobile, B with mobile], B is selected; if none has a mobile, A is.
            SelectedManager = Managers.FirstOrDefault(m => m.HasMobile) ?? Managers.FirstOrDefault();

            // ManagerPasswordOrOtp turns on both methods; each other mode turns on at most one.
            CanUsePassword = status.Mode is InvoiceEditApprovalMode.ManagerPassword or InvoiceEditApprovalMode.ManagerPasswordOrOtp;
            CanUseOtp = status.Mode is InvoiceEditApprovalMode.ManagerOtp or InvoiceEditApprovalMode.ManagerPasswordOrOtp;

            Title = "Manager's approval - invoice " + status.VoucherNumber;
            Intro = "This invoice is saved. Changing, cancelling or deleting it needs a manager's approval" +
                    (CanUsePassword && CanUseOtp ? ": the manager signs in here, or reads out the code sent to their mobile."
                                                 : CanUsePassword ? ": the manager signs in here."
                                                 : ": the code sent to the manager's mobile.");
            // Flagged as an error only when the list is empty; otherwise any old message is
            // cleared.
            SetMessage(Managers.Count == 0
                ? "No manager is set up for this company - give a user's role \"Edit saved invoices\" (Administration › Security Roles)."
                : null, Managers.Count == 0);
        }

        IsOpen = true;
    }

    private void SetMessage(string? text, bool error)
    {
        Message = text;
        IsError = error;
    }

    // ----- Approving -----

    [RelayCommand]
    public async Task ApproveWithPasswordAsync()
    {
        if (IsBusy) return;
        // The login must contain a non-space character, but the password only has to be non-empty;
        // the login is trimmed before sending and the password is not.
        if (string.IsNullOrWhiteSpace(ManagerLogin) || string.IsNullOrEmpty(ManagerPassword))
        {
            SetMessage("Enter the manager's user name (or mobile) and password.", true);
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _client.Vouchers.ApproveEditByManagerAsync(_companyId, _voucherId, ManagerLogin.Trim(), ManagerPassword);
            // The password is cleared after every attempt, whether it succeeds or fails.
            ManagerPassword = string.Empty;
            Done(result);
        }
        catch (Exception ex)
        {
            ManagerPassword = string.Empty;
            SetMessage(ErpApi.Friendly(ex), true);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    public async Task SendOtpAsync()
    {
        if (IsBusy) return;
        if (SelectedManager is null)
        {
            SetMessage("Choose the manager who should get the code.", true);
            return;
        }
        if (!SelectedManager.HasMobile)
        {
            SetMessage(SelectedManager.FullName + " has no mobile number - add it in Administration › User Accounts.", true);
            return;
        }

        IsBusy = true;
        try
        {
            var sent = await _client.Vouchers.SendEditOtpAsync(_companyId, _voucherId, SelectedManager.UserId);
            // The expiry arrives in UTC and is shown in local time on a 12-hour clock.
            OtpSentText = $"Code sent by {sent.Channel} to {SelectedManager.FullName} ({sent.MaskedMobile}) - valid until {sent.ExpiresAtUtc.ToLocalTime():hh:mm tt}.";
            SetMessage("Ask the manager for the 6-digit code and type it below.", false);
        }
        catch (Exception ex) { SetMessage(ErpApi.Friendly(ex), true); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    public async Task VerifyOtpAsync()
    {
        if (IsBusy) return;
        // Keeps only the digits, so "123 456" or "123-456" becomes "123456". Anything other than
        // six digits is rejected before any server call.
        var text = new string((Otp ?? string.Empty).Where(char.IsDigit).ToArray());
        if (text.Length != 6)
        {
            SetMessage("Type the 6-digit code.", true);
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _client.Vouchers.VerifyEditOtpAsync(_companyId, _voucherId, text);
            Done(result);
        }
        catch (Exception ex)
        {
            // A rejected code is cleared so that the next one is typed fresh.
            Otp = string.Empty;
            SetMessage(ErpApi.Friendly(ex), true);
        }
        finally { IsBusy = false; }
    }

    private void Done(InvoiceEditApprovalStatusDto status)
    {
        // A reply that still requires approval keeps the overlay open and leaves the caller
        // waiting.
        if (!status.Approved && status.Required)
        {
            SetMessage("Not approved yet.", true);
            return;
        }
        SetMessage(null, false);
        IsOpen = false;
        // TrySetResult does nothing if the answer was already completed.
        _answer?.TrySetResult(true);
    }

    [RelayCommand]
    public void Cancel()
    {
        ManagerPassword = Otp = string.Empty;
        IsOpen = false;
        // Completing with false lets the waiting screen stay open.
        _answer?.TrySetResult(false);
    }

    /// <summary>Enter signs in, or checks the code; Escape cancels.</summary>
    public bool HandleKey(Avalonia.Input.Key key)
    {
        if (key == Avalonia.Input.Key.Escape)
        {
            Cancel();
            return true;
        }
        if (key == Avalonia.Input.Key.Enter)
        {
            // Enter checks the code when one has been sent and typed, and signs in otherwise. Even
            // if it starts neither, Enter is still reported as handled.
            if (OtpSent && Otp.Trim().Length > 0) _ = VerifyOtpAsync();
            else if (CanUsePassword && ManagerLogin.Length > 0) _ = ApproveWithPasswordAsync();
            return true;
        }
        return false;
    }
}
