/*
 * Routes the main window between screens. Each navigation method sets CurrentRoute, resolves the
 * screen's view model from the service provider, subscribes its request events to other navigation
 * methods, starts its load without awaiting it, and assigns it to CurrentContent. Some methods
 * call PushCurrentToHistory first so NavigateBack can return to the previous screen. Others
 * replace the content without recording history, and their close handlers go Home instead. The
 * file also covers logout, exit, the shortcut and about overlays, thin Open* wrappers over
 * category-based voucher and report navigation, and registration of the gateway hotkey menu.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Hotkeys;
using BranoRel.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    [RelayCommand]
    public void NavigateToPhysicalStock()
    {
        // Recorded before CurrentContent changes, so the entry pushed is the screen being left and
        // NavigateBack can return to it.
        PushCurrentToHistory();
        CurrentRoute = "/vouchers/physical-stock";
        var viewModel = _serviceProvider.GetRequiredService<PhysicalStockViewModel>();
        // The returned task is discarded, so the screen is shown at once and fills in when loading
        // finishes.
        _ = viewModel.InitializeAsync();
        CurrentContent = viewModel;
    }

    [RelayCommand]
    public void NavigateToPendingSalesOrders()
    {
        PushCurrentToHistory();
        CurrentRoute = "/vouchers/pending-sales-orders";
        var viewModel = _serviceProvider.GetRequiredService<PendingSalesOrdersViewModel>();
        // Selecting an order opens it in the voucher editor by its id.
        viewModel.RequestOpenVoucher += id => NavigateToEditVoucher(id);
        _ = viewModel.LoadOrdersAsync();
        CurrentContent = viewModel;
    }

    [RelayCommand]
    public void NavigateToStockQuery(Guid? stockItemId = null)
    {
        PushCurrentToHistory();
        CurrentRoute = "/inventory/stock-query";
        var viewModel = _serviceProvider.GetRequiredService<StockQueryViewModel>();
        viewModel.RequestClose += NavigateBack;
        viewModel.RequestOpenVoucher += id => NavigateToEditVoucher(id);
        // A null id opens the query with no item chosen. StockMovementReport passes a concrete id
        // through its RequestOpenStockQuery event.
        _ = viewModel.InitializeAsync(stockItemId);
        CurrentContent = viewModel;
    }

    [RelayCommand]
    public void NavigateToStockMovementReport()
    {
        PushCurrentToHistory();
        CurrentRoute = "/reports/stock-movement";
        var viewModel = _serviceProvider.GetRequiredService<StockMovementReportViewModel>();
        viewModel.RequestClose += NavigateBack;
        viewModel.RequestOpenStockQuery += id => NavigateToStockQuery(id);
        // The sub-report key and its from/to range are forwarded unchanged to the generic report
        // screen.
        viewModel.RequestOpenSubReport += (sub, from, to) => NavigateToGenericReport(sub, from, to);
        _ = viewModel.LoadReportAsync();
        CurrentContent = viewModel;
    }

    /// <summary>Navigate straight to the barcode-printing screen pre-loaded with a purchase's item lines (one label row per item line, qty = line qty).</summary>
    public void NavigateToBarcodePrintingFor(System.Collections.Generic.IReadOnlyList<(Guid ItemId, decimal Qty)> lines)
    {
        PushCurrentToHistory();
        CurrentRoute = "/barcode-printing";
        var viewModel = _serviceProvider.GetRequiredService<BarcodePrintingViewModel>();
        // ShowDesigner is assigned rather than subscribed with +=, so each assignment replaces any
        // earlier delegate on that instance.
        viewModel.ShowDesigner = () => NavigateToBarcodeDesigner();
        // Uses the purchase initializer with the given lines instead of the blank InitializeAsync
        // used by the menu entry below.
        _ = viewModel.InitializeForPurchaseAsync(lines);
        CurrentContent = viewModel;
    }

    [RelayCommand]
    public void NavigateToBarcodePrinting()
    {
        // No history is pushed here, unlike the purchase variant above, so going back skips this
        // screen and lands on whatever was last recorded.
        CurrentRoute = "/barcode-printing";
        var viewModel = _serviceProvider.GetRequiredService<BarcodePrintingViewModel>();
        viewModel.ShowDesigner = () => NavigateToBarcodeDesigner();
        _ = viewModel.InitializeAsync();
        CurrentContent = viewModel;
    }

    /// <summary>Opens the unified designer on Tab 1 (Design Labels).</summary>
    [RelayCommand]
    public void NavigateToBarcodeDesigner()
    {
        // Tab 0 is the label design tab; the aliases below reuse this same entry point.
        OpenBarcodeDesigner(0);
    }

    /// <summary>Alias of NavigateToBarcodeDesigner.</summary>
    public void NavigateToBarcodeLabelProfiles() => OpenBarcodeDesigner(0);

    /// <summary>Opens the unified designer directly on Tab 2 (Profiles).</summary>
    public void NavigateToBarcodePrinterProfiles() => OpenBarcodeDesigner(1);

    /// <summary>
    /// Shared by every barcode designer entry; tab is 0 for Design Labels and 1 for Profiles, as
    /// the callers pass them.
    /// </summary>
    public void OpenBarcodeDesigner(int tab)
    {
        PushCurrentToHistory();
        CurrentRoute = "/barcode-printing/label-designer";
        var viewModel = _serviceProvider.GetRequiredService<BarcodeDesignerViewModel>();
        // The tab is set before the view model becomes the content, so the view opens on the
        // requested tab.
        viewModel.SelectedTab = tab;
        CurrentContent = viewModel;
    }

    /// <summary>Opens the unified designer's Print Forms mode (tab 1) without a specific form.</summary>
    [RelayCommand]
    public void NavigateToPrintLayoutDesigner()
    {
        // Tab 1 and a null form open the print forms mode with nothing preselected.
        OpenPrintDesigner(1, null);
    }

    /// <summary>Alias of NavigateToBarcodeDesigner — opens the unified designer's Design Labels mode.</summary>
    public void NavigateToLabelDesigner() => OpenBarcodeDesigner(0);

    [RelayCommand]
    public void NavigateToReportDesigner()
    {
        CurrentRoute = "/reports/designer";
        var viewModel = _serviceProvider.GetRequiredService<ReportDesignerViewModel>();
        viewModel.RequestClose += NavigateBack;
        _ = viewModel.InitializeAsync();
        CurrentContent = viewModel;
    }

    [RelayCommand]
    public void NavigateToBomMaster()
    {
        CurrentRoute = "/inventory/boms";
        var viewModel = _serviceProvider.GetRequiredService<BomMasterViewModel>();
        _ = viewModel.InitializeAsync();
        CurrentContent = viewModel;
    }

    [RelayCommand]
    public void NavigateToPosBilling()
    {
        // The guard stops a second history entry and a second set of handlers from being added
        // when POS billing is already on screen.
        if (CurrentContent is PosBillingViewModel) return; // already open
        PushCurrentToHistory();
        CurrentRoute = "/vouchers/pos";
        var viewModel = _serviceProvider.GetRequiredService<PosBillingViewModel>();
        viewModel.RequestClose += () => NavigateBack();
        viewModel.RequestSalesReturn += () => OpenCreditNote(); // "Sales Return" opens the Credit Note screen
        // The POS view model itself is passed along so the edit route knows which billing screen
        // the voucher came from.
        viewModel.RequestOpenVoucher += id => NavigateToEditVoucherFromPos(viewModel, id);
        viewModel.RequestOpenShift += () => NavigateToCashierShifts();
        // The POS warning flag maps to Notify's third argument; if nobody listens to Notify the
        // message is dropped.
        viewModel.RequestNotification += (title, message, warn) => Notify?.Invoke(title, message, warn, null);
        viewModel.RequestDiscardConfirm += AskDiscard;
        _ = viewModel.InitializeAsync();
        CurrentContent = viewModel;
    }

    [RelayCommand]
    public void NavigateToCashierShifts()
    {
        CurrentRoute = "/pos/shifts";
        var viewModel = _serviceProvider.GetRequiredService<CashierShiftsViewModel>();
        // Closing returns Home instead of back, because this screen pushed no history.
        viewModel.RequestClose += () => NavigateToHome();
        _ = viewModel.InitializeAsync();
        CurrentContent = viewModel;
    }

    [RelayCommand]
    public void NavigateToEodDenomination()
    {
        CurrentRoute = "/vouchers/eod-denomination";
        var viewModel = _serviceProvider.GetRequiredService<EodDenominationViewModel>();
        viewModel.RequestClose += () => NavigateToHome();
        _ = viewModel.InitializeAsync();
        CurrentContent = viewModel;
    }

    [RelayCommand]
    public void NavigateToPaymentApprovals()
        => OpenPaymentApprovals(0);

    /// <summary>Opens the unified Payment Approvals page directly on a given tab.</summary>
    public void OpenPaymentApprovals(int tab)
    {
        // in group mode this opens the Group Payment Approvals page instead
        if (_settings.Get<bool?>("ActiveCompanyIsGroup", null) == true)
        {
            // Group mode returns before anything is pushed or created here, so the tab argument
            // has no effect for a group company.
            NavigateToGroupPaymentApprovals();
            return;
        }
        PushCurrentToHistory();
        CurrentRoute = "/payment-approvals";
        var viewModel = _serviceProvider.GetRequiredService<PaymentApprovalsViewModel>();
        viewModel.RequestClose += NavigateBack;
        CurrentContent = viewModel;
        // OpenTab runs before InitializeAsync starts, so the requested tab is already selected
        // when loading begins.
        viewModel.OpenTab(tab);
        _ = viewModel.InitializeAsync();
    }

    [RelayCommand]
    public void NavigateToCompliance() => NavigateToComplianceTab(0);

    /// <summary>Opens the unified Compliance hub directly on a given tab.</summary>
    public void NavigateToComplianceTab(int initialTab = 0)
    {
        PushCurrentToHistory();
        CurrentRoute = "/compliance";
        var viewModel = _serviceProvider.GetRequiredService<ComplianceHubViewModel>();
        viewModel.RequestClose += NavigateBack;
        viewModel.RequestOpenVoucher += id => NavigateToEditVoucher(id);
        // Here the starting tab goes into InitializeAsync instead of a separate OpenTab call.
        _ = viewModel.InitializeAsync(initialTab);
        CurrentContent = viewModel;
    }

    [RelayCommand]
    public void NavigateToTally()
    {
        CurrentRoute = "/tally";
        var viewModel = _serviceProvider.GetRequiredService<TallyImportViewModel>();
        viewModel.RequestClose += () => NavigateToHome();
        _ = viewModel.InitializeAsync();
        CurrentContent = viewModel;
    }

    [RelayCommand]
    public void NavigateToServerConsole()
    {
        CurrentRoute = "/server-console";
        var viewModel = _serviceProvider.GetRequiredService<ServerConsoleViewModel>();
        viewModel.RequestClose += () => NavigateToHome();
        _ = viewModel.InitializeAsync();
        CurrentContent = viewModel;
    }

    [RelayCommand]
    public void NavigateToSyncCenter()
    {
        // Sync Center holds the server connection settings, so only the owner may open it.
        if (!_settings.Get("CurrentUserIsOwner", false))
        {
            // The final true marks the notice as a warning. The method returns without touching
            // the route or content.
            Notify?.Invoke("Owner only", "Cloud Connection (Sync Center) holds the server connection settings, so only the owner can open it. Log Out (Ctrl+Shift+L) and sign in as the owner to open it.", true, null);
            return;
        }

        CurrentRoute = "/settings/sync";
        var viewModel = _serviceProvider.GetRequiredService<SyncCenterViewModel>();
        // A missing id or Guid.Empty leaves CurrentCompanyId at whatever the view model already
        // holds.
        if (_settings.Get<Guid?>("ActiveCompanyId", null) is { } companyId && companyId != Guid.Empty)
            viewModel.CurrentCompanyId = companyId;

        viewModel.RequestClose += () => NavigateToHome();
        _ = viewModel.LoadStateAsync();
        CurrentContent = viewModel;
    }

    [RelayCommand]
    public void NavigateToSettings()
    {
        CurrentRoute = "/settings-hub";
        // The route is set first; what appears on screen is decided by NavigateToAdministration.
        NavigateToAdministration();
    }

    [RelayCommand]
    public void NavigateToAppUpdate()
    {
        // Captured before the route and content change, so the close handler knows whether to
        // return to login or Home. For example, opened from the login screen → back to Login.
        bool wasAtLogin = !IsShellVisible || CurrentContent is LoginViewModel;
        CurrentRoute = "/updates";
        var viewModel = _serviceProvider.GetRequiredService<AppUpdateViewModel>();
        viewModel.RequestClose += () =>
        {
            if (wasAtLogin)
            {
                CurrentRoute = "/login";
                // Restores the existing Login view model; IsShellVisible is not changed, so the
                // shell stays hidden.
                CurrentContent = Login;
            }
            else
            {
                NavigateToHome();
            }
        };
        _ = viewModel.CheckForUpdatesAsync();
        CurrentContent = viewModel;
    }

    [RelayCommand]
    public Task Logout()
    {
        // Logout runs as the LeaveFormThen continuation, and the command's task completes
        // immediately without waiting for it.
        LeaveFormThen(() => _ = LogoutNowAsync());
        return Task.CompletedTask;
    }

    private async Task LogoutNowAsync()
    {
        // Any server logout failure is swallowed, so the local session is still cleared below.
        try { await _client.Auth.LogoutAsync(); } catch { } // best effort — local logout proceeds regardless

        // Resetting these flags means checks such as NavigateToSyncCenter's owner test fail until
        // the next user signs in.
        _settings.Set("CurrentUserIsOwner", false);
        _settings.Set("CurrentUserIsAdministrator", false);
        _settings.Set("CurrentUserCanManageRoles", false);
        ElraTro.Desktop.App.Infrastructure.UserRights.Clear(_settings);
        // Branch state is reset to an empty id along with the user rights above.
        ElraTro.Desktop.App.Infrastructure.BranchMasters.Set(Guid.Empty, false, true, null, false);

        // The shell is hidden before Login is shown, matching the state NavigateToAppUpdate reads
        // as "at login".
        IsShellVisible = false;
        CurrentContent = Login;
    }

    [RelayCommand]
    public void ExitApplication()
    {
        // With the shell hidden nothing is open, so exit skips the confirmation step.
        if (!IsShellVisible) ExitConfirmed = true; // login screen has nothing to lose
        if (ExitConfirmed)
        {
            // Shutdown only happens under a classic desktop lifetime; under any other lifetime the
            // method just returns.
            if (global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                lifetime.Shutdown();

            return;
        }

        // Not yet confirmed: RequestExit takes over, and ExitConfirmed has to become true before a
        // later call actually shuts down.
        RequestExit();
    }

    [RelayCommand]
    public void ShowShortcuts()
    {
        // Each overlay command closes the other, so at most one overlay is open at a time.
        IsAboutOpen = false;
        IsShortcutsOpen = true;
    }

    [RelayCommand]
    public void ShowAbout()
    {
        IsShortcutsOpen = false;
        IsAboutOpen = true;
    }

    [RelayCommand]
    public void CloseOverlays()
    {
        IsShortcutsOpen = false;
        IsAboutOpen = false;
    }

    [RelayCommand] public void OpenSalesInvoice() => NavigateToVoucherCategory(VoucherCategory.Sales);
    [RelayCommand] public void OpenPurchaseInvoice() => NavigateToVoucherCategory(VoucherCategory.Purchase);
    [RelayCommand] public void OpenPaymentVoucher() => NavigateToVoucherCategory(VoucherCategory.Payment);
    [RelayCommand] public void OpenReceiptVoucher() => NavigateToVoucherCategory(VoucherCategory.Receipt);
    [RelayCommand] public void OpenContraVoucher() => NavigateToVoucherCategory(VoucherCategory.Contra);
    [RelayCommand] public void OpenJournalVoucher() => NavigateToVoucherCategory(VoucherCategory.Journal);
    /// <summary>
    /// Credit note opens the sales return screen; the manual variant below opens a blank credit
    /// note voucher instead.
    /// </summary>
    [RelayCommand] public void OpenCreditNote() => NavigateToSalesReturn();
    /// <summary>Opens a blank manual credit note voucher.</summary>
    [RelayCommand] public void OpenManualCreditNote() => NavigateToVoucherCategory(VoucherCategory.CreditNote);
    [RelayCommand] public void OpenDebitNote() => NavigateToVoucherCategory(VoucherCategory.DebitNote);
    [RelayCommand] public void OpenSalesOrder() => NavigateToVoucherCategory(VoucherCategory.SalesOrder);
    [RelayCommand] public void OpenPurchaseOrder() => NavigateToVoucherCategory(VoucherCategory.PurchaseOrder);
    [RelayCommand] public void OpenDeliveryNote() => NavigateToVoucherCategory(VoucherCategory.DeliveryNote);
    [RelayCommand] public void OpenReceiptNote() => NavigateToVoucherCategory(VoucherCategory.ReceiptNote);

    /// <summary>
    /// Passes true to NavigateToOutstandingBills.
    /// </summary>
    [RelayCommand] public void OpenOutstandingBills() => NavigateToOutstandingBills(true);
    [RelayCommand] public void OpenTrialBalance() => NavigateToFinancialStatement(FinancialReportMode.TrialBalance);
    [RelayCommand] public void OpenProfitAndLoss() => NavigateToFinancialStatement(FinancialReportMode.ProfitAndLoss);
    [RelayCommand] public void OpenBalanceSheet() => NavigateToFinancialStatement(FinancialReportMode.BalanceSheet);
    [RelayCommand] public void OpenSalesRegister() => NavigateToVoucherRegister(VoucherCategory.Sales);
    [RelayCommand] public void OpenPurchaseRegister() => NavigateToVoucherRegister(VoucherCategory.Purchase);

    /// <summary>Generic entry point for any report without a dedicated command above — resolves the catalog entry by key.</summary>
    [RelayCommand] public void OpenCatalogReport(string key)
    {
        // An unknown key opens nothing. If two entries share a key, the first one in catalog order
        // wins.
        var definition = ReportCatalog.All.FirstOrDefault(r => r.Key == key);
        if (definition != null) OpenReport(definition);
    }

    private void NavigateToVoucherCategory(VoucherCategory category)
    {
        PushCurrentToHistory();
        // The category name is lowercased into the route, e.g. VoucherCategory.SalesOrder gives
        // "/vouchers/new/salesorder".
        CurrentRoute = $"/vouchers/new/{category.ToString().ToLowerInvariant()}";
        var viewModel = CreateVoucherEntryViewModel();
        _ = viewModel.InitializeNewVoucherAsync(category);
        CurrentContent = viewModel;
    }

    /// <summary>Registers the gateway hotkey context.</summary>
    private void RegisterGatewayHotkeys()
    {
        // The signature joins the lowercased gateway keys, e.g. keys "S" and "P" give
        // "gateway:s,p". Selecting an item runs its command only if CanExecute(null) allows it.
        _hotkeyManager.Register(new HotkeyMenu
        {
            Id = "gateway",
            GetSignature = () => "gateway:" + string.Join(",", Gateway.Select(g => g.Key.ToLowerInvariant())),
            GetItems = () => Gateway.Select(g => new HotkeyMenuItem { Key = g.Key.ToLowerInvariant(), OnSelect = () => { if (g.Command.CanExecute(null)) g.Command.Execute(null); } }).ToList()
        });
    }
}
