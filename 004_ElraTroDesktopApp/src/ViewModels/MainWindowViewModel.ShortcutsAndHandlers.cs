/*
 * Gathers the main window's shared shortcut list and the callbacks that other screens and services
 * raise into it. Those callbacks cover sharing, printing, editing vouchers and opening reports by
 * key. A clock tick refreshes the on-screen time and spaces out background checks by counting
 * ticks. Small helpers read JSON strings and build menu nodes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using Avalonia.Threading;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Setup;
using ElraTro.Desktop.Host;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.Input;

namespace ElraTro.Desktop.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>Settings that belong to this installation alone.</summary>
    private static readonly string[] PerInstallationSettings =
    {
        "IsConfigured", "ConnectionString", "DatabaseName", "ServerName", "RunMode", "UseSqlAuthentication",
        "LanServerUrl", "LanClientName", "LanDefaultsApplied", "RememberedEmail", "RememberedPassword",
        "ActiveCompanyId", "ActiveCompanyName", "ActiveCompanyIsGroup", "DefaultCompanyId",
        "CurrentUserId", "CurrentUserEmail", "CurrentUserFullName", "CurrentUserCanManageCompanies",
        "CurrentUserCanManageRoles", "CurrentUserPermissions", "CurrentUserIsOwner", "CurrentUserIsAdministrator",
        "CurrentUserCanChangePrintRules", "CurrentUserReportKeys",
        "LastBackupFile"
    };

    /// <summary>
    /// Static list of key captions and descriptions for display; it only describes the shortcuts
    /// and does not bind any keys itself.
    /// </summary>
    public static IReadOnlyList<ShortcutInfo> GlobalShortcuts { get; } = new List<ShortcutInfo>
    {
        new("F1", "Home (main page; or click the ElraTro name)"),
        new("F11", "Dashboard"), new("F2", "POS Billing"), new("F3", "Day Book"), new("F4", "New Voucher"),
        new("F5", "Accounts Masters"), new("F6", "Inventory Masters"), new("F7", "Cashier Shifts"),
        new("F8", "EOD Cash Close"), new("F9", "Reports"), new("F12", "Users & Settings"),
        new("Alt+Z", "Stock Query"), new("Ctrl+D", "Working date"), new("Ctrl+C", "Switch company (Home / Dashboard)"),
        new("Ctrl+I", "Stock items"),
        new("Ctrl+L", "Ledgers"), new("Alt+S", "Sales invoice"), new("Alt+P", "Payment"),
        new("Alt+R", "Receipt"), new("Ctrl+S", "Sales (POS billing)"), new("Alt+Shift+S", "Sales return"),
        new("Ctrl+P", "Purchase"), new("Alt+Shift+P", "Purchase return"), new("Alt+Shift+R", "Reports"),
        new("Alt+Shift+C", "Configure (company settings)"),
        new("Ctrl+O", "Switch company"), new("Ctrl+G", "GST & Compliance"), new("Ctrl+T", "Tally Integration"),
        new("Ctrl+Y", "Cloud Sync"), new("Ctrl+Shift+L", "Log out"),
        new("Esc", "Back to previous screen / Home")
    };

    /// <summary>
    /// Returns the share task instead of awaiting it, so the caller gets the result or fault of
    /// ShareVoucherAsync directly.
    /// </summary>
    private Task OnShareVoucher(Guid id, bool isPos) => ShareVoucherAsync(id, isPos);

    private void OnPrintFinished(string message, bool isError)
    {
        // Post marshals the callback onto the Avalonia UI thread before Notify runs, so the print
        // job can report from any thread; the title is chosen from isError.
        Dispatcher.UIThread.Post(() => Notify?.Invoke(isError ? "Not printed" : "Printed", message, isError, null));
    }

    private void OnEditVoucher(Guid id) => NavigateToEditVoucher(id);

    private void OnOpenReport(string key)
    {
        // Keys match case-insensitively and the first matching catalog entry wins.
        var report = ReportCatalog.All.FirstOrDefault(r => string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase));
        // An unknown key does nothing, and the current screen is pushed to history only when a
        // report will actually open, so Back returns to it.
        if (report != null)
        {
            PushCurrentToHistory();
            OpenReport(report);
        }
    }

    private void OnClockTick(object? sender, EventArgs e)
    {
        // The 12-hour pattern with tt adds AM or PM, and the two spaces separate date from time.
        ClockText = DateTime.Now.ToString("ddd, dd MMM yyyy  hh:mm tt");
        // Because of short-circuiting, _stockTicks only advances while the shell is visible, so
        // every interval below pauses while it is hidden; on tick 15, for example, stock alerts,
        // staff notifications and branch integrity all refresh.
        if (IsShellVisible && ++_stockTicks % 15 == 0)
            Home.CountStockAlertsAsync();
        if (IsShellVisible && _stockTicks % 3 == 0)
            RefreshStaffNotificationsAsync();
        // While the branch is on hold, integrity is checked on every visible tick rather than
        // every third.
        if (IsShellVisible && (IsBranchOnHold || _stockTicks % 3 == 0))
            RefreshBranchIntegrityAsync();
        if (IsShellVisible && _stockTicks % 90 == 0)
            RecheckLicenseAsync();
        // The backup check is not gated on shell visibility, and the remainder 1 keeps it off the
        // ticks where the other work runs.
        if (_stockTicks % 3 == 1)
            RunDailyBackupTickAsync();
    }

    /// <summary>
    /// Yields null when the property is missing or holds a non-string value such as a number, so
    /// callers need not catch type errors.
    /// </summary>
    private static string? ReadString(JsonDocument doc, string name) =>
        doc.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// The gesture is built from the optional keys text through MenuNode.Keys, and the remaining
    /// arguments are copied onto the node unchanged.
    /// </summary>
    internal static MenuNode CreateMenuNode(string header, System.Windows.Input.ICommand cmd, string? keys = null,
                                            object? param = null, string? tip = null) =>
        new(header) { Command = cmd, Gesture = MenuNode.Keys(keys), Parameter = param, Tip = tip };

    /// <summary>
    /// Carries the screen and route to return to together with the target database's connection
    /// string, name and run mode.
    /// </summary>
    private sealed record DatabaseSwitch(ViewModelBase ReturnTo, string ReturnRoute,
                                         string ConnectionString, string DatabaseName, string RunMode);
}
