/*
 * Navigation commands for the main window view model, one per menu entry or shortcut. Each command
 * does one of two things. Some set SelectedTabIndex and clear CurrentView. Others resolve a view
 * model from _serviceProvider (or construct one with injected services), configure it, assign it
 * to CurrentView and sometimes start a data load. Voucher shortcuts go through
 * NavigateToVoucherForm and finance shortcuts through NavigateToFinanceReportAsync. Logout and
 * ExitApplication end the session through the window, auth service and application lifetime.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Models;
using ElraTro.Desktop.App.ViewModels.Masters;
using ElraTro.Desktop.App.ViewModels.Vouchers;
using ElraTro.Desktop.App.ViewModels.Reports;
using ElraTro.Desktop.App.ViewModels.Compliance;
using ElraTro.Desktop.App.ViewModels.Tally;
using BranoRel.Application.Utilities.License;
using BranoRel.Domain.Entities;
using BranoRel.Domain.Entities.CRM;
using BranoRel.Domain.Entities.Tally;
using BranoRel.Shared;
using ElraTro.Desktop.Client.Api;
using ElraTro.Desktop.Client.Infrastructure;
using ElraTro.Desktop.Client.ViewModels;
using ElraTro.Desktop.Core.Commands;
using ElraTro.Desktop.Core.Services;
using BranoRel.Domain.Enums;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.App.Services;
using ElraTro.Desktop.Sync.Services;
using ElraTro.Desktop.Sync.ViewModels;
using ElraTro.Licensing.Services;
using ElraTro.Desktop.Host.Services;
using Avalonia;

namespace ElraTro.Desktop.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    [RelayCommand]
    private void NavigateToAuditLogs()
    {
        // Tab navigation pairs the tab index with a null CurrentView, so no view model opened
        // earlier stays assigned.
        SelectedTabIndex = 10;
        CurrentView = null;
    }
    [RelayCommand]
    private void NavigateToVouchers()
    {
        SelectedTabIndex = 5;
        CurrentView = null;
    }

    [RelayCommand]
    private void NavigateToNewVoucher()
    {
        SelectedTabIndex = 5;
        // A voucher form opens only when at least one voucher card exists, and it is built from
        // the first card's type, title and barcode. With no cards, only tab 5 is selected and
        // CurrentView is cleared.
        if (Vouchers != null && Vouchers.VoucherCardsList != null && Vouchers.VoucherCardsList.Count > 0)
        {
            var first = Vouchers.VoucherCardsList[0];
            Vouchers.OpenCreateNewVoucher(first.Type, first.Title, first.Barcode, true);
            CurrentView = Vouchers;
        }
        else
        {
            CurrentView = null;
        }
    }


    private ModuleViewModel? _activeModuleViewModel;

    [RelayCommand]
    private void NavigateToReports()
    {
        SelectedTabIndex = 8;
        CurrentView = null;
    }

    private async Task NavigateToFinanceReportAsync(string reportKey)
    {
        // The key is set before the view is assigned, and the load is awaited only afterwards, so
        // the report view is shown while its data is still loading.
        var vm = _serviceProvider.GetRequiredService<GenericReportViewModel>();
        vm.ReportKey = reportKey;
        CurrentView = vm;
        await vm.LoadDataAsync();
    }

    [RelayCommand]
    private void NavigateToFinancialStatement(FinancialReportMode mode)
    {
        var vm = _serviceProvider.GetRequiredService<FinancialStatementViewModel>();
        // Mode is assigned before InitializeCommand runs so that initialization sees the requested
        // statement mode.
        vm.Mode = mode;
        vm.InitializeCommand.Execute(null);
        CurrentView = vm;
    }

    private async Task OpenReportView(string reportKey)
    {
        // Only "trial-balance" and "pos-billing" get specific titles; any other key is titled
        // "Report".
        string title = reportKey switch
        {
            "trial-balance" => "Trial Balance",
            "pos-billing" => "POS Billing",
            _ => "Report"
        };

        var vm = new StandaloneReportViewModel(title);

        // Only "pos-billing" is configured here. Any other key, "trial-balance" included, yields a
        // view with no LoadDataFunction and no filters shown.
        switch (reportKey)
        {
            case "pos-billing":
                vm.ShowDateRange = true;
                vm.ShowCompanyName = true;
                vm.ShowFilterByCompany = true;
                vm.ShowFilterByWarehouse = true;
                vm.ShowFilterByTerminal = true;
                
                // Lookups for the company, warehouse and terminal filters are loaded before the
                // loader is attached and before the view is shown.
                await vm.LoadLookupsAsync();
                
                // The loader receives the view model itself, so each run reads whatever filter
                // values the user has set at that moment.
                vm.LoadDataFunction = async (v) => {
                    // When ToDate is today, the upper bound is the current time. Otherwise the
                    // whole day is included: a ToDate at midnight of some day becomes that day at
                    // 23:59:59.9999999, which is the next midnight minus one tick.
                    var request = new PosBillingReportRequest
                    {
                        FromDate = v.FromDate,
                        ToDate = v.ToDate == DateTime.Today ? DateTime.Now : v.ToDate.AddDays(1).AddTicks(-1),
                        CompanyId = v.FilterByCompanyId,
                        WarehouseId = v.FilterByWarehouseId,
                        TerminalId = v.FilterByTerminalId,
                    };
                    
                    var result = await _reportService.GetPosBillingReportAsync(request);
                    // Only the Bills collection of the service result is shown; the rest of the
                    // result is dropped.
                    v.ReportData = result.Bills;
                };
                break;
        }

        CurrentView = vm;
        // Keys without a loader are displayed but never loaded.
        if (vm.LoadDataFunction != null)
        {
            await vm.LoadDataAsync();
        }
    }

    [RelayCommand]
    private void NavigateToVoucherRegister(VoucherCategory? category)
    {
        var vm = _serviceProvider.GetRequiredService<VoucherRegisterViewModel>();
        vm.TargetCategory = category;
        CurrentView = vm;
    }

    [RelayCommand]
    private void NavigateToOutstandingBills(bool isReceivable)
    {
        var vm = _serviceProvider.GetRequiredService<OutstandingBillsViewModel>();
        vm.IsReceivable = isReceivable;
        CurrentView = vm;
    }

    /// <summary>
    /// Builds a voucher form from a type string. "ManualCreditNote" (matched case-sensitively) gets
    /// its own subclass; every other string goes to the generic form with the same services, units
    /// and godowns.
    /// </summary>
    private async Task NavigateToVoucherForm(string voucherType)
    {
        VoucherFormViewModel vm;
        switch (voucherType)
        {
            case "ManualCreditNote":
                vm = new ManualCreditNoteViewModel(_voucherService, _voucherValidationService, _productService, _units, _godowns);
                break;
            default:
                vm = new VoucherFormViewModel(voucherType, _voucherService, _voucherValidationService, _productService, _units, _godowns);
                // The category is matched case-insensitively. Purchase invoices map to Purchase,
                // and sales invoices, orders and delivery or receipt notes map to Invoices.
                // Payment, receipt, contra, journal, credit and debit notes keep whatever Category
                // the constructor gave them.
                switch (voucherType.ToLower())
                {
                    case "salesinvoice": vm.Category = VoucherCategory.Invoices; break;
                    case "purchaseinvoice": vm.Category = VoucherCategory.Purchase; break;
                    case "salesorder": case "purchaseorder": case "deliverynote": case "receiptnote": vm.Category = VoucherCategory.Invoices; break;
                }
                break;
        }

        // The form is assigned before InitializeAsync is awaited, so it is shown while it
        // initializes.
        CurrentView = vm;
        await vm.InitializeAsync();
    }

    [RelayCommand]
    private async void NavigateToStockQuery(Guid? productId)
    {
        var vm = _serviceProvider.GetRequiredService<StockQueryViewModel>();
        // The view is assigned before its load is awaited. When a product id is given, stock is
        // fetched for it and the refresh command runs after the initial load.
        CurrentView = vm;
        await vm.LoadDataAsync();
        if (productId.HasValue)
        {
            var report = await _productService.GetStockByProductAsync(productId.Value);
            vm.RefreshCommand.Execute(null);
        }
    }

    [RelayCommand]
    private void NavigateToBusinessMonitor()
    {
        CurrentView = _serviceProvider.GetRequiredService<BusinessMonitorViewModel>();
    }

    [RelayCommand]
    private void NavigateToStockJournal()
    {
        CurrentView = _serviceProvider.GetRequiredService<StockJournalViewModel>();
    }

    [RelayCommand]
    private void NavigateToManufacturingJournal()
    {
        CurrentView = _serviceProvider.GetRequiredService<ManufacturingJournalViewModel>();
    }

    [RelayCommand]
    private void NavigateToPhysicalStock()
    {
        CurrentView = _serviceProvider.GetRequiredService<PhysicalStockViewModel>();
    }

    [RelayCommand]
    private async void NavigateToPendingSalesOrders()
    {
        var vm = _serviceProvider.GetRequiredService<PendingSalesOrdersViewModel>();
        CurrentView = vm;
        // The load is awaited after assignment, so the list appears first and fills when the load
        // completes.
        await vm.LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void NavigateToLedgerStatement()
    {
        var vm = _serviceProvider.GetRequiredService<LedgerStatementViewModel>();
        // Refresh is started before the view is assigned; NavigateToCashierShifts,
        // NavigateToEodDenomination and NavigateToPaymentApprovals follow the same order.
        vm.RefreshCommand.Execute(null);
        CurrentView = vm;
    }

    [RelayCommand]
    private void NavigateToStockMovementReport()
    {
        CurrentView = _serviceProvider.GetRequiredService<StockMovementReportViewModel>();
    }

    [RelayCommand]
    private void NavigateToBarcodePrinting()
    {
        var vm = new BarcodePrintingViewModel(_productService, _gs1Service);
        CurrentView = vm;
    }

    [RelayCommand]
    private void NavigateToBarcodeDesigner()
    {
        CurrentView = _serviceProvider.GetRequiredService<BarcodeDesignerViewModel>();
    }

    [RelayCommand]
    private void NavigateToPrintLayoutDesigner()
    {
        CurrentView = _serviceProvider.GetRequiredService<PrintLayoutDesignerViewModel>();
    }

    [RelayCommand]
    private void NavigateToReportDesigner()
    {
        CurrentView = _serviceProvider.GetRequiredService<ReportDesignerViewModel>();
    }

    [RelayCommand]
    private void NavigateToBomMaster()
    {
        var vm = _serviceProvider.GetRequiredService<BomMasterViewModel>();
        CurrentView = vm;
    }

    [RelayCommand]
    private void NavigateToPosBilling()
    {
        var vm = _serviceProvider.GetRequiredService<PosBillingViewModel>();
        CurrentView = vm;
        // The refresh task is discarded rather than awaited, so this command returns as soon as
        // the view is assigned.
        _ = vm.RefreshCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void NavigateToCashierShifts()
    {
        var vm = _serviceProvider.GetRequiredService<CashierShiftViewModel>();
        vm.RefreshCommand.Execute(null);
        CurrentView = vm;
    }

    [RelayCommand]
    private void NavigateToEodDenomination()
    {
        var vm = _serviceProvider.GetRequiredService<EodDenominationViewModel>();
        vm.RefreshCommand.Execute(null);
        CurrentView = vm;
    }

    [RelayCommand]
    private void NavigateToPaymentApprovals()
    {
        var vm = _serviceProvider.GetRequiredService<PaymentApprovalViewModel>();
        vm.RefreshCommand.Execute(null);
        CurrentView = vm;
    }

    [RelayCommand]
    private void NavigateToCompliance()
    {
        CurrentView = _serviceProvider.GetRequiredService<ComplianceViewModel>();
    }

    [RelayCommand]
    private void NavigateToTally()
    {
        CurrentView = _serviceProvider.GetRequiredService<TallyViewModel>();
    }

    [RelayCommand]
    private void NavigateToServerConsole()
    {
        CurrentView = _serviceProvider.GetRequiredService<ServerConsoleViewModel>();
    }

    [RelayCommand]
    private void NavigateToSyncCenter()
    {
        var vm = _serviceProvider.GetRequiredService<SyncCenterViewModel>();
        // The local server check is started before the sync center is shown, so its status is
        // being determined as the view appears.
        vm.CheckLocalServerRunningCommand.Execute(null);
        CurrentView = vm;
    }

    [RelayCommand]
    private void NavigateToSettings()
    {
        // The settings view model is resolved only when settings are not already showing, so
        // invoking the command again keeps the current instance and its state.
        if (CurrentView is not ElraTro.Desktop.Client.ViewModels.CompanyAppSettingViewModel)
        {
            CurrentView = _serviceProvider.GetRequiredService<ElraTro.Desktop.Client.ViewModels.CompanyAppSettingViewModel>();
        }
    }

    [RelayCommand]
    private void NavigateToAppUpdate()
    {
        CurrentView = _serviceProvider.GetRequiredService<AppUpdateViewModel>();
    }

    [RelayCommand]
    private async Task Logout()
    {
        try
        {
            // The login window is flagged as a relogin and shown before the main window closes, so
            // a window stays open throughout the switch. The auth service logout runs only after
            // the windows have changed.
            var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
            var loginWindow = _serviceProvider.GetRequiredService<LoginWindow>();
            loginWindow.IsRelogging = true;
            loginWindow.Show();
            mainWindow.Close();
            
            await _authService.LogoutAsync();
            
            // Wait a bit to ensure LoginWindow is rendered
            await Task.Delay(100);
        }
        catch (Exception ex)
        {
            // Even if error, try to close mainwindow to avoid stuck state
            try
            {
                // If anything above throws, the main window is still closed, and any failure in
                // that attempt is swallowed.
                var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
                mainWindow.Close();
            }
            catch { }
        }
    }

    [RelayCommand]
    private void ExitApplication()
    {
        // The session exit flag is set before Shutdown so that code running during shutdown can
        // tell an intended exit apart. If the application is not using a classic desktop lifetime,
        // nothing is shut down.
        ElraTro.Desktop.Core.State.ApplicationSession.IsExiting = true;
        var windows = Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
        windows?.Shutdown();
    }

    [RelayCommand]
    private void ShowShortcuts()
    {
        // ShowShortcuts and ShowAbout only write a debug message; they change no view.
        System.Diagnostics.Debug.WriteLine("Showing Shortcuts Page");
    }

    [RelayCommand]
    private void ShowAbout()
    {
        System.Diagnostics.Debug.WriteLine("Showing About Page");
    }

    [RelayCommand]
    private void CloseOverlays()
    {
        // Logic to close any open popup, drawer or overlay
        IsSidebarExpanded = false;
        // Clears both overlay flags so that the sidebar and the XPress menu collapse together.
        IsXPressMenuOpen = false;
    }

    [RelayCommand]
    private async void OpenSalesInvoice()
    {
        // Each quick-launch voucher command passes a fixed type string to NavigateToVoucherForm.
        // Purchase invoice, payment voucher and credit note log the shortcut first.
        await NavigateToVoucherForm("SalesInvoice");
    }

    [RelayCommand]
    private async void OpenPurchaseInvoice()
    {
        ElraTro.Desktop.Core.Services.LogService.LogAction("Quick Launch: F4 - Purchase Invoice");
        await NavigateToVoucherForm("PurchaseInvoice");
    }

    [RelayCommand]
    private async void OpenPaymentVoucher()
    {
        ElraTro.Desktop.Core.Services.LogService.LogAction("Quick Launch: F5 - Payment Voucher");
        await NavigateToVoucherForm("PaymentVoucher");
    }

    [RelayCommand]
    private async void OpenReceiptVoucher()
    {
        await NavigateToVoucherForm("ReceiptVoucher");
    }

    [RelayCommand]
    private async void OpenContraVoucher()
    {
        await NavigateToVoucherForm("ContraVoucher");
    }

    [RelayCommand]
    private async void OpenJournalVoucher()
    {
        await NavigateToVoucherForm("JournalVoucher");
    }

    [RelayCommand]
    private async void OpenCreditNote()
    {
        ElraTro.Desktop.Core.Services.LogService.LogAction("Quick Launch: Ctrl+N - Credit Note");
        await NavigateToVoucherForm("CreditNote");
    }

    [RelayCommand]
    private async void OpenManualCreditNote()
    {
        // This string selects the ManualCreditNoteViewModel branch rather than the generic form.
        await NavigateToVoucherForm("ManualCreditNote");
    }

    [RelayCommand]
    private async void OpenDebitNote()
    {
        await NavigateToVoucherForm("DebitNote");
    }

    [RelayCommand]
    private async void OpenSalesOrder()
    {
        // SalesOrder, PurchaseOrder, DeliveryNote and ReceiptNote all fall into the Invoices
        // category inside NavigateToVoucherForm.
        await NavigateToVoucherForm("SalesOrder");
    }

    [RelayCommand]
    private async void OpenPurchaseOrder()
    {
        await NavigateToVoucherForm("PurchaseOrder");
    }

    [RelayCommand]
    private async void OpenDeliveryNote()
    {
        await NavigateToVoucherForm("DeliveryNote");
    }

    [RelayCommand]
    private async void OpenReceiptNote()
    {
        await NavigateToVoucherForm("ReceiptNote");
    }

    [RelayCommand]
    private void OpenOutstandingBills()
    {
        // The shortcut always opens the receivable side of outstanding bills.
        NavigateToOutstandingBills(true);
    }

    [RelayCommand]
    private async void OpenTrialBalance()
    {
        // These report commands differ only in the key passed to GenericReportViewModel:
        // trial-balance, profit-and-loss, balance-sheet, sales-register and purchase-register.
        await NavigateToFinanceReportAsync("trial-balance");
    }

    [RelayCommand]
    private async void OpenProfitAndLoss()
    {
        await NavigateToFinanceReportAsync("profit-and-loss");
    }

    [RelayCommand]
    private async void OpenBalanceSheet()
    {
        await NavigateToFinanceReportAsync("balance-sheet");
    }

    [RelayCommand]
    private async void OpenSalesRegister()
    {
        await NavigateToFinanceReportAsync("sales-register");
    }

    [RelayCommand]
    private async void OpenPurchaseRegister()
    {
        await NavigateToFinanceReportAsync("purchase-register");
    }

    [RelayCommand]
    private async void OpenCatalogReport(string slug)
    {
        try
        {
            // The slug is set before the view is assigned and the load is awaited.
            var vm = _serviceProvider.GetRequiredService<CatalogReportViewModel>();
            vm.Slug = slug;
            CurrentView = vm;
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
        catch (Exception ex)
        {
            // Any failure while resolving or loading is written only to debug output. If the load
            // fails, CurrentView has already been switched to the catalog report.
            System.Diagnostics.Debug.WriteLine($"Navigation Error: {ex.Message}");
        }
    }

}
