/*
 * Navigation commands here open group reports, group payment approvals and quotations, and wire
 * each screen's request events back into this view model. The same view model polls the active
 * company's staff notifications and tracks the branch hold gate. Both read the active company id
 * from `_settings` and call the HTTP API through `_client`. Notifications replace
 * `StaffNotifications` on each poll, and `_lastAnnouncedUnread` decides whether a new unread item
 * pops a notice. The branch check updates the hold fields that `ShowBranchHold` combines with the
 * user's dismissal. The Sync Center executable is started from the app's own folder.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using BranoRel.Application.Features.BranchSync.RestoreCheck;
using BranoRel.Application.Features.Companies.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>Opens the group reports screen.</summary>
    [RelayCommand]
    public void NavigateToGroupReports()
    {
        var vm = OpenScreen<GroupReportsViewModel>("/group-reports");
        // The report definition raised by the group reports screen is forwarded to the generic
        // report view.
        vm.RequestOpenReport += def => NavigateToGenericReport(def);
        vm.RequestPaymentApprovals += NavigateToGroupPaymentApprovals;
    }

    /// <summary>Group payment approvals screen.</summary>
    [RelayCommand]
    public void NavigateToGroupPaymentApprovals()
    {
        var vm = OpenScreen<GroupPaymentApprovalsViewModel>("/group-payment-approvals");
        // Data loads as soon as the screen is opened.
        vm.LoadCommand.Execute(null);
    }

    /// <summary>
    /// Records whether the active company is a Group company. A Group company does not accept
    /// vouchers itself, so route it to its combined reports. Returns true if it navigated away.
    /// </summary>
    private bool OpenGroupHomeIfGroup(CompanyDto? company)
    {
        // A null company stores false, because `company?.IsGroup == true` compares a null bool
        // with true.
        _settings.Set("ActiveCompanyIsGroup", company?.IsGroup == true);
        // The hold check runs without being awaited, for group and non-group companies alike, so
        // opening a company does not wait on that request.
        _ = RefreshBranchIntegrityAsync();
        if (company is null || !company.IsGroup)
        {
            return false;
        }

        NavigateToGroupReports();
        Notify?.Invoke("Group company opened", $"{company.Name} combines its member companies' reports. Open a member company to enter vouchers.", false, null);
        return true;
    }

    /// <summary>Voucher quotations screen.</summary>
    [RelayCommand]
    public void NavigateToQuotations()
    {
        var vm = OpenScreen<QuotationsViewModel>("/quotations");
        vm.RequestOpenVoucher += id => NavigateToEditVoucher(id);
        vm.LoadCommand.Execute(null);
    }

    // ---- In-app staff notifications ----
    public ObservableCollection<BranoRel.Application.Features.Notifications.StaffNotificationDto> StaffNotifications { get; } = [];

    public bool HasStaffUnread => StaffUnreadCount > 0;
    public bool HasNoStaffNotifications => StaffNotifications.Count == 0;

    /// <summary>Polls the active company's staff notifications; pops a notification for the first unread one when the unread count grows.</summary>
    public async Task RefreshStaffNotificationsAsync()
    {
        // A missing setting becomes Guid.Empty, which is treated as "no active company".
        var companyId = _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;
        if (companyId == Guid.Empty || !IsShellVisible)
        {
            return;
        }

        try
        {
            var result = await ErpApi.GetAsync<BranoRel.Application.Features.Notifications.StaffNotificationsDto>(_client.HttpClient, $"api/v1/companies/{companyId}/staff-notifications");
            // The list is cleared and refilled, so it mirrors the server's list rather than
            // merging with it.
            StaffNotifications.Clear();
            foreach (var n in result.Notifications)
            {
                StaffNotifications.Add(n);
            }

            OnPropertyChanged(nameof(HasNoStaffNotifications));

            // A notice appears only when the stored count is not negative and the unread count
            // grew. For example, 2 then 3 announces, but 3 then 1 does not.
            bool announce = _lastAnnouncedUnread >= 0 && result.UnreadCount > _lastAnnouncedUnread;
            StaffUnreadCount = result.UnreadCount;

            if (announce)
            {
                // This takes the first unread item in the order the server returned, which is not
                // necessarily the one that raised the count.
                var first = result.Notifications.FirstOrDefault(n => !n.IsRead);
                if (first is not null)
                {
                    // A click action is attached only when the notification refers to a voucher.
                    Notify?.Invoke(first.Title, first.Message, false, first.VoucherId is { } vid ? () => NavigateToEditVoucher(vid) : null);
                }
            }

            // The count is stored even when nothing was announced. So a drop from 3 to 1 followed
            // by a rise to 2 announces again.
            _lastAnnouncedUnread = result.UnreadCount;
        }
        catch
        {
            // Non-critical polling; ignore network/auth issues.
        }
    }

    /// <summary>Marks a notification as read and (if it's a voucher alert) opens that voucher.</summary>
    [RelayCommand]
    public async Task OpenStaffNotificationAsync(BranoRel.Application.Features.Notifications.StaffNotificationDto? n)
    {
        if (n is null)
        {
            return;
        }

        var companyId = _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;
        try
        {
            if (!n.IsRead)
            {
                // Only unread notifications are sent to the server.
                await ErpApi.PutAsync(_client.HttpClient, $"api/v1/companies/{companyId}/staff-notifications/{n.Id}/read", new { });
            }
        }
        catch
        {
            // Non-critical.
        }

        // The voucher opens even if marking it read failed.
        if (n.VoucherId is { } voucherId)
        {
            NavigateToEditVoucher(voucherId);
        }

        // Refreshing updates the list and the unread count after the change.
        await RefreshStaffNotificationsAsync();
    }

    /// <summary>Marks all the active company's staff notifications as read.</summary>
    [RelayCommand]
    public async Task MarkAllStaffNotificationsReadAsync()
    {
        var companyId = _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;
        if (companyId == Guid.Empty)
        {
            return;
        }

        try
        {
            await ErpApi.PutAsync(_client.HttpClient, $"api/v1/companies/{companyId}/staff-notifications/read-all", new { });
        }
        catch
        {
            // Non-critical.
        }

        // The list refreshes whether or not the read-all request succeeded.
        await RefreshStaffNotificationsAsync();
    }

    // ---- "Hold on branch until verified" gate ----
    public bool ShowBranchHold => IsBranchOnHold && !BranchHoldDismissed;

    /// <summary>Re-checks the active company's hold state and raises a notification when it's lifted.</summary>
    public async Task RefreshBranchIntegrityAsync()
    {
        var companyId = _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;
        if (companyId == Guid.Empty || !IsShellVisible)
        {
            // With no company, or with the shell hidden, the hold is cleared so the gate cannot
            // show.
            IsBranchOnHold = false;
            return;
        }

        try
        {
            var status = await ErpApi.GetAsync<BranchIntegrityStatusDto>(_client.HttpClient, $"api/v1/companies/{companyId}/branch-integrity");
            // The previous state is kept so the code can detect a hold starting or ending.
            var wasOnHold = IsBranchOnHold;
            BranchHoldMessage = status.Reason;
            // The hold time is shown in local time, and is null when the server gives no time.
            BranchHoldSince = status.HoldSinceUtc is { } s ? $"On hold since {s.ToLocalTime():dd-MMM-yyyy HH:mm}" : null;
            IsBranchOnHold = status.IsOnHold;

            // A new hold resets the dismissal, so the gate shows again even if an earlier hold was
            // dismissed.
            if (status.IsOnHold && !wasOnHold)
            {
                BranchHoldDismissed = false;
            }

            // The "verified" notice is raised only on the change from on hold to not on hold.
            if (!status.IsOnHold && wasOnHold)
            {
                Notify?.Invoke("Books verified with HQ", "This branch's data matches HQ again - you can continue entering vouchers.", false, null);
            }
        }
        catch
        {
            // Offline/unreachable: keep the last known state.
        }
    }

    /// <summary>
    /// This runs the same check the background refresh uses.
    /// </summary>
    [RelayCommand]
    public Task CheckBranchHoldAgainAsync() => RefreshBranchIntegrityAsync();

    /// <summary>
    /// The gate is hidden through `ShowBranchHold` while `IsBranchOnHold` stays true.
    /// </summary>
    [RelayCommand]
    public void ViewReadOnlyDuringHold() => BranchHoldDismissed = true;

    /// <summary>
    /// Opens the Sync Center app, which ships alongside the desktop in the same folder.
    /// </summary>
    [RelayCommand]
    public void OpenSyncCenterApp()
    {
        try
        {
            // The executable is expected beside the running app's files.
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "ElraTro.Desktop.SyncCenter.exe");
            if (!System.IO.File.Exists(path))
            {
                Notify?.Invoke("Sync Center not found", "Open Sync Center on the branch server PC (Start menu > ElraTro Sync Center).", true, null);
                return;
            }

            // `UseShellExecute` starts the file through the operating system shell rather than as
            // a child process with redirected streams.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any launch failure is shown to the user with the exception's message.
            Notify?.Invoke("Could not open Sync Center", ex.Message, true, null);
        }
    }
}
