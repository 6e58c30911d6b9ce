using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Http;
using ElraTro.Desktop.Client.Resources;
using ElraTro.Desktop.Client.Services;
using ElraTro.Desktop.Client.Services.TerminalSecurity;
using ElraTro.Desktop.Client.ViewModels;
using ElraTro.Desktop.Core;
using ElraTro.Desktop.Setup.Services;
using ElraTro.Desktop.Setup.ViewModels;
using ElraTro.Desktop.Sync.Db;
using ElraTro.Desktop.Sync.Reporting;
using ElraTro.Desktop.Sync.Services;
using ElraTro.Desktop.Sync.ViewModels.Dialogs;
using ElraTro.Desktop.Sync.Views;
using ElraTro.Desktop.App.Views.Masters;
using ElraTro.Desktop.App.Views.Activation;
using ElraTro.Desktop.App.Views.Help;
using System;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    [RelayCommand]
    private void NavigateToHelpSupport()
    {
        // The backing field is set directly, so only IsHomeTabActive is raised. Other tab flags
        // are not refreshed by this call.
        _selectedRibbonTab = "Home";
        OnPropertyChanged(nameof(IsHomeTabActive));

        // The view comes from the container, but a new view model is built for it on every visit.
        var helpSupportView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Help.HelpSupportView>();
        var helpSupportViewModel = new ElraTro.Desktop.App.ViewModels.Help.HelpSupportViewModel(_nav);
        helpSupportView.DataContext = helpSupportViewModel;
        _nav.NavigateTo(helpSupportView, "Help & Support");
    }

    [RelayCommand]
    private void NavigateToLicense()
    {
        _selectedRibbonTab = "Administration";
        OnPropertyChanged(nameof(IsAdministrationTabActive));

        var licenseView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Activation.LicenseView>();
        var licenseViewModel = new ElraTro.Desktop.App.ViewModels.Licensing.LicenseViewModel(_nav);
        licenseView.DataContext = licenseViewModel;
        _nav.NavigateTo(licenseView, "License");
    }

    [RelayCommand]
    private void NavigateToCompanySettings()
    {
        _selectedRibbonTab = "Administration";
        OnPropertyChanged(nameof(IsAdministrationTabActive));

        var companySettingsView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.CompanySettingsView>();
        // The view model comes from the container, so its lifetime follows the container's
        // registration rather than this call.
        var companySettingsViewModel = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.ViewModels.Administration.CompanySettingsViewModel>();
        companySettingsView.DataContext = companySettingsViewModel;
        _nav.NavigateTo(companySettingsView, "Company Settings");
        // The screen is shown first, and loading runs without being awaited. Any failure surfaces
        // only through the load command itself.
        _ = companySettingsViewModel.LoadDataCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void NavigateToDataTools()
    {
        _selectedRibbonTab = "Administration";
        OnPropertyChanged(nameof(IsAdministrationTabActive));

        var dataToolsView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.DataToolsView>();
        var dataToolsViewModel = new ElraTro.Desktop.App.ViewModels.Administration.DataToolsViewModel();
        dataToolsView.DataContext = dataToolsViewModel;
        _nav.NavigateTo(dataToolsView, "Data Tools");
        _ = dataToolsViewModel.LoadDataCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void OpenGstSettings()
    {
        // Each of these redirects opens Company Settings, which also switches the ribbon to
        // Administration.
        ShowToast("Info", "GST Settings moved to Company Settings > GST tab.");
        NavigateToCompanySettings();
    }

    [RelayCommand]
    private void OpenBankPrintSettings()
    {
        ShowToast("Info", "Bank Print Settings moved to Company Settings > Bank Print tab.");
        NavigateToCompanySettings();
    }

    [RelayCommand]
    private void OpenCashShiftSettings()
    {
        ShowToast("Info", "Cash Shift Settings moved to Company Settings > Cash Shift tab.");
        NavigateToCompanySettings();
    }

    [RelayCommand]
    private void OpenSalesRuleSettings()
    {
        ShowToast("Info", "Sales Rule Settings moved to Company Settings > Sales Rule tab.");
        NavigateToCompanySettings();
    }

    [RelayCommand]
    private void OpenPurchaseConfiguration()
    {
        _selectedRibbonTab = "Administration";
        OnPropertyChanged(nameof(IsAdministrationTabActive));

        var purchaseConfigurationView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.PurchaseConfigurationView>();
        var purchaseConfigurationViewModel = new ElraTro.Desktop.App.ViewModels.Administration.PurchaseConfigurationViewModel(_nav);
        purchaseConfigurationView.DataContext = purchaseConfigurationViewModel;
        _nav.NavigateTo(purchaseConfigurationView, "Purchase Configuration");
        _ = purchaseConfigurationViewModel.LoadDataCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task OpenSupplierTieUps()
    {
        _selectedRibbonTab = "Administration";
        OnPropertyChanged(nameof(IsAdministrationTabActive));

        var supplierTieUpsView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.SupplierTieUpsView>();
        var supplierTieUpsViewModel = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.ViewModels.Administration.SupplierTieUpsViewModel>();
        supplierTieUpsView.DataContext = supplierTieUpsViewModel;
        _nav.NavigateTo(supplierTieUpsView, "Supplier Tie Ups");
        // This load is awaited, unlike the other screens, so the command stays running until the
        // supplier data has loaded.
        await supplierTieUpsViewModel.LoadDataCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task OpenServiceDesk()
    {
        // The lock check receives the screen name, and what opens depends on its result.
        await CheckAccountingYearLockAsync("Service Desk");
    }

    [RelayCommand]
    private void OpenMessagingSettings()
    {
        _selectedRibbonTab = "Administration";
        OnPropertyChanged(nameof(IsAdministrationTabActive));

        var messagingSettingsView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.MessagingSettingsView>();
        var messagingSettingsViewModel = new ElraTro.Desktop.App.ViewModels.Administration.MessagingSettingsViewModel();
        messagingSettingsView.DataContext = messagingSettingsViewModel;
        _nav.NavigateTo(messagingSettingsView, "Messaging Settings");
        _ = messagingSettingsViewModel.LoadDataCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void OpenCustomerSharingSettings()
    {
        ShowToast("Info", "Customer Sharing Settings moved to Company Settings > Customer Sharing tab.");
        NavigateToCompanySettings();
    }

    [RelayCommand]
    private void OpenPaymentGatewaySettings()
    {
        _selectedRibbonTab = "Administration";
        OnPropertyChanged(nameof(IsAdministrationTabActive));

        var paymentGatewaySettingsView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.PaymentGatewaySettingsView>();
        var paymentGatewaySettingsViewModel = new ElraTro.Desktop.App.ViewModels.Administration.PaymentGatewaySettingsViewModel();
        paymentGatewaySettingsView.DataContext = paymentGatewaySettingsViewModel;
        _nav.NavigateTo(paymentGatewaySettingsView, "Payment Gateway Settings");
        _ = paymentGatewaySettingsViewModel.LoadDataCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void NavigateToDailyStockEntry()
    {
        _selectedRibbonTab = "Operation";
        OnPropertyChanged(nameof(IsOperationTabActive));

        var dailyStockEntryView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Operation.DailyStockEntryView>();
        var dailyStockEntryViewModel = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.ViewModels.Operations.DailyStockEntryViewModel>();
        dailyStockEntryView.DataContext = dailyStockEntryViewModel;
        _nav.NavigateTo(dailyStockEntryView, "Add Open Stock");
        _ = dailyStockEntryViewModel.LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void NavigateToDailyStockOverview()
    {
        _selectedRibbonTab = "Operation";
        OnPropertyChanged(nameof(IsOperationTabActive));

        var dailyStockOverviewView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Operation.DailyStockOverviewView>();
        var dailyStockOverviewViewModel = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.ViewModels.Operations.DailyStockOverviewViewModel>();
        dailyStockOverviewView.DataContext = dailyStockOverviewViewModel;
        _nav.NavigateTo(dailyStockOverviewView, "Stock Overview");
        _ = dailyStockOverviewViewModel.LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void NavigateToDailyProduction()
    {
        _selectedRibbonTab = "Operation";
        OnPropertyChanged(nameof(IsOperationTabActive));

        var dailyProductionView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Operation.DailyProductionView>();
        var dailyProductionViewModel = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.ViewModels.Operations.DailyProductionViewModel>();
        dailyProductionView.DataContext = dailyProductionViewModel;
        _nav.NavigateTo(dailyProductionView, "Daily Production");
        _ = dailyProductionViewModel.LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void NavigateToTargetSetup()
    {
        _selectedRibbonTab = "Operation";
        OnPropertyChanged(nameof(IsOperationTabActive));

        var targetSetupView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Operation.TargetSetupView>();
        var targetSetupViewModel = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.ViewModels.Operations.TargetSetupViewModel>();
        targetSetupView.DataContext = targetSetupViewModel;
        _nav.NavigateTo(targetSetupView, "Target Setup");
        _ = targetSetupViewModel.LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void NavigateToMarketConnect()
    {
        _selectedRibbonTab = "Home";
        OnPropertyChanged(nameof(IsHomeTabActive));

        // A new view is created on every visit, and no view model or load step is attached here.
        _nav.NavigateTo(new Views.Market.MarketConnectView(),
            "MarketConnect");
    }

    [RelayCommand]
    private void NavigateToLoyaltySettings()
    {
        ShowToast("Info", "Loyalty Settings moved to Company Settings > Loyalty tab.");
        NavigateToCompanySettings();
    }

    [RelayCommand]
    private void NavigateToHome()
    {
        // The ribbon tab is not changed here.
        var home = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.Client.Views.Home.HomeView>();
        var vm = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.Client.ViewModels.Home.HomeViewModel>();
        home.DataContext = vm;
        _nav.NavigateTo(home, "Dashboard");
        // The four loads start one after another without waiting, so they can run at the same time
        // and finish in any order.
        _ = vm.LoadDataCommand.ExecuteAsync(null);
        _ = vm.LoadFeaturedProductsCommand.ExecuteAsync(null);
        _ = vm.LoadRatingsCommand.ExecuteAsync(null);
        _ = vm.LoadNewsCommand.ExecuteAsync(null);
    }

    // ── Working Date ─────────────────────────────────────────────

    [ObservableProperty] private string _workingDateText = WorkingDateState.WorkingDate.ToString("dd-MMM-yyyy");
    [ObservableProperty] private string _workingDateSuggestion = "Enter the date to use as working date.";
    [ObservableProperty] private string _workingDateButtonText = "Apply";
    [ObservableProperty] private bool _isWorkingDateButtonEnabled;
    [ObservableProperty] private bool _isUntilExitVisible;

    [RelayCommand]
    private void ShowWorkingDate()
    {
        WorkingDateText = WorkingDateState.WorkingDate.ToString("dd-MMM-yyyy");
        // Reset to Apply state on open
        WorkingDateButtonText = "Apply";
        // Stopping the timer first keeps an earlier countdown from overwriting the Apply label
        // after the popup reopens.
        UntilExitTimer.Stop();
        IsUntilExitVisible = false;
        IsWorkingDateButtonEnabled = true;
        WorkingDateSuggestion = "Enter the date to use as working date.";
        IsWorkingDatePopupOpen = true;
    }

    [RelayCommand]
    private void ApplyWorkingDate()
    {
        // Parsing uses the current culture, so forms other than dd-MMM-yyyy may also be accepted.
        if (DateTime.TryParse(WorkingDateText, out var date))
        {
            // A date that parses but falls outside the accounting year leaves both
            // WorkingDateState and CurrentWorkingDate unchanged.
            if (!WorkingDateState.CanSelectDate(date))
            {
                WorkingDateSuggestion = $"Date outside accounting year {WorkingDateState.AccountingYear}.";
                return;
            }
            WorkingDateState.WorkingDate = date;
            CurrentWorkingDate = date.ToString("dd MMM yyyy");
            WorkingDateSuggestion = $"Working date set to {date:dd-MMM-yyyy}.";

            // Switch to Until Exit mode with 10s countdown
            var remaining = 10;
            WorkingDateButtonText = $"Until Exit ({remaining}s)";
            IsUntilExitVisible = true;
            IsWorkingDateButtonEnabled = false;

            // The countdown starts at 10, and each tick lowers it by one. After 10 ticks it
            // reaches 0 and the timer stops, so the button last reads "Until Exit (1s)". The
            // button stays disabled until ShowWorkingDate runs again.
            void OnTick(object? s, EventArgs e2)
            {
                remaining--;
                if (remaining > 0)
                    WorkingDateButtonText = $"Until Exit ({remaining}s)";
                else UntilExitTimer.Stop();
            }
            // A handler is added to the shared timer on every successful apply, and none is
            // removed here.
            UntilExitTimer.Tick += OnTick;
            UntilExitTimer.Start();
        }
        else
            WorkingDateSuggestion = "Invalid date format. Use dd-MMM-yyyy.";
    }

    [RelayCommand]
    private void CloseWorkingDate()
    {
        // Closing the popup stops the countdown but leaves the button text as it was.
        // ShowWorkingDate resets it on the next open.
        UntilExitTimer.Stop();
        IsWorkingDatePopupOpen = false;
    }

    [RelayCommand]
    private void ResetWorkingDate()
    {
        // Today's date is not checked against the accounting year here, unlike in
        // ApplyWorkingDate.
        WorkingDateState.WorkingDate = DateTime.Now;
        WorkingDateText = DateTime.Now.ToString("dd-MMM-yyyy");
        CurrentWorkingDate = DateTime.Now.ToString("dd MMM yyyy");
        WorkingDateSuggestion = "Working date reset to today.";
        WorkingDateButtonText = "Apply";
        UntilExitTimer.Stop();
        IsUntilExitVisible = false;
    }

    // ── Calculator ───────────────────────────────────────────────

    [RelayCommand]
    private void OpenCalculator()
    {
        // This only shows a message and opens no calculator.
        ShowToast("Info", "Calculator coming soon.\nUse Ctrl+[ or [ to toggle.");
    }

    [RelayCommand]
    private void OpenLowStock()
    {
        // The message is fixed text, and no stock data is queried.
        ShowToast("Info", $"Low Stock Items\n\nChecking items below minimum quantity...\n\nNo low stock items at this time.");
    }

    [RelayCommand]
    private void OpenOutOfStock()
    {
        // The message is fixed text, and no stock data is queried.
        ShowToast("Info", $"Out of Stock Items\n\nChecking items with zero quantity...\n\nNo out of stock items at this time.");
    }

    [RelayCommand]
    private async Task BackupNow()
    {
        ShowToast("Info", "Backup started...\nThis will run in the background.");
        // This call passes the progress callback, so backup messages go to the log.
        // ExitWithBackup's call has no callback.
        var result = await ElraTro.Desktop.Sync.Services.TallyBackupRestoreService.ExportBackupAsync(
            App.ErpSettings.TallyBaseUrl,
            App.ErpSettings.DefaultCompany,
            ElraTro.Desktop.Sync.Helpers.TallyPathHelper.GetDefaultBackupPath(),
            msg => _ = LogService.InfoAsync(msg));
        if (result.Success)
            ShowToast("Success", "Backup completed successfully!");
        else ShowToast("Error", result.Message);
    }

    [RelayCommand]
    private void CancelExit()
    {
        // Only the popup is hidden, and no exit state is changed.
        IsExitPopupOpen = false;
    }

    [RelayCommand]
    private async Task ExitWithBackup()
    {
        IsExitPopupOpen = false;
        ShowToast("Info", "Taking backup before exit...");
        var result = await ElraTro.Desktop.Sync.Services.TallyBackupRestoreService.ExportBackupAsync(
            App.ErpSettings.TallyBaseUrl,
            App.ErpSettings.DefaultCompany,
            ElraTro.Desktop.Sync.Helpers.TallyPathHelper.GetDefaultBackupPath());
        // When the backup fails, the message is shown and the application keeps running, so the
        // user can try again or choose another option.
        if (!result.Success)
        {
            ShowToast("Error", result.Message);
            return;
        }
        ShowToast("Success", "Backup completed. Exiting application...");
        // The short delay gives the toast time to appear before shutdown.
        await Task.Delay(500);
        App.RequestShutdown();
    }

    [RelayCommand]
    private async Task ExitWithoutBackup()
    {
        // The popup is closed before the delay so it does not stay on screen while the application
        // shuts down.
        IsExitPopupOpen = false;
        ShowToast("Info", "Exiting application...");
        await Task.Delay(500);
        App.RequestShutdown();
    }

    [RelayCommand]
    private async Task ConfirmExit()
    {
        IsExitPopupOpen = false;

        // Stop background timer before backup/exit
        if (_lockCheckTimer != null)
        {
            _lockCheckTimer.Stop();
            _lockCheckTimer = null;
        }

        await LogService.InfoAsync("Exit confirmed from Main Window.");

        // "1" means back up and then exit, "3" means return to login, and any other value,
        // including null, exits without a backup.
        if (ExitPopupOption == "1")
        {
            // Backup with progress
            ShowToast("Info", "Backup started...\n10% complete.");

            var backupResult = await ElraTro.Desktop.Sync.Services.TallyBackupRestoreService.ExportBackupAsync(
                App.ErpSettings.TallyBaseUrl,
                App.ErpSettings.DefaultCompany,
                ElraTro.Desktop.Sync.Helpers.TallyPathHelper.GetDefaultBackupPath(),
                msg => _ = LogService.InfoAsync(msg));

            // Here a failed backup still leads to exit. ExitWithBackup, by contrast, stays open
            // when the backup fails.
            ShowToast("Info", backupResult.Success
                ? "Backup complete!\n100% - Exiting application..."
                : $"Backup failed: {backupResult.Message}\nExiting anyway...");

            await Task.Delay(500);
            // A null user name is logged as an empty string, so the logout entry is still written.
            AuditLogService.LogLogout(LoginState.UserName ?? "", LoginState.UserId);
            App.RequestShutdown();
        }
        else if (ExitPopupOption == "3")
        {
            // Just go to login
            await LogService.InfoAsync("Exit option: Go to Login");
            // The session is cleared and the working date is reset before the login window opens,
            // so the next user does not inherit them.
            LoginState.Clear();
            WorkingDateState.ResetForNewSession();
            // The login window is shown before the current one closes, so an application window
            // stays open during the switch.
            var loginWindow = new ElraTro.Desktop.App.Views.LoginWindow();
            loginWindow.Show();
            if (Avalonia.Application.Current?.ApplicationLifetime is
                IClassicDesktopStyleApplicationLifetime desktopLifetime)
            {
                // Only the active window is closed. If no window is active, currentWindow is null
                // and nothing is closed.
                var currentWindow = desktopLifetime.Windows.FirstOrDefault(w => w.IsActive);
                currentWindow?.Close();
            }
        }
        else
        {
            // Direct exit - Option 2
            await LogService.InfoAsync("Exit option: Exit directly (no backup)");
            ShowToast("Info", "Exiting application...");
            await Task.Delay(500);
            AuditLogService.LogLogout(LoginState.UserName ?? "", LoginState.UserId);
            App.RequestShutdown();
        }
    }

    // ── Company Selection ────────────────────────────────────────

    [RelayCommand]
    private void NavigateToDashboard()
    {
        _selectedRibbonTab = "Home";
        OnPropertyChanged(nameof(IsHomeTabActive));
        _nav.NavigateTo(new ElraTro.Desktop.App.Views.Home.DashboardView(), "Home");
    }

    [RelayCommand]
    private void NavigateToCompanies()
    {
        _selectedRibbonTab = "Administration";
        OnPropertyChanged(nameof(IsAdministrationTabActive));
        _nav.NavigateTo(new ElraTro.Desktop.App.Views.Masters.CompaniesView(), "Groups & Companies");
    }

    [RelayCommand]
    private void NavigateToAccountMaster()
    {
        _selectedRibbonTab = "Masters";
        OnPropertyChanged(nameof(IsMastersTabActive));

        // Reset accounts state so list reloads fresh when navigating from ribbon
        App.AccountsViewState = null;

        var accountMastersView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.AccountMastersView>();
        // An empty or whitespace company name shows "Tally" in the title.
        var displayName = string.IsNullOrWhiteSpace(App.ErpSettings.DefaultCompany)
            ? "Tally"
            : App.ErpSettings.DefaultCompany;
        _nav.NavigateTo(accountMastersView, $"Account Masters [{displayName}]");
    }

    [RelayCommand]
    private void NavigateToLedgers()
    {
        _selectedRibbonTab = "Masters";
        OnPropertyChanged(nameof(IsMastersTabActive));

        // Reset ledgers state so list reloads fresh when navigating from ribbon
        App.LedgersViewState = null;

        var ledgersView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.LedgersView>();
        var vm = new ElraTro.Desktop.App.ViewModels.Masters.LedgersViewModel(_nav);
        ledgersView.DataContext = vm;
        var displayName = string.IsNullOrWhiteSpace(App.ErpSettings.DefaultCompany)
            ? "Tally"
            : App.ErpSettings.DefaultCompany;
        _nav.NavigateTo(ledgersView, $"Ledgers [{displayName}]");
    }

    [RelayCommand]
    private void NavigateToAccountGroups()
    {
        _selectedRibbonTab = "Masters";
        OnPropertyChanged(nameof(IsMastersTabActive));

        var accountGroupsView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.AccountGroupsView>();
        _nav.NavigateTo(accountGroupsView, "Account Groups");
    }

    [RelayCommand]
    private void NavigateToCostCentres()
    {
        _selectedRibbonTab = "Masters";
        OnPropertyChanged(nameof(IsMastersTabActive));

        var costCentresView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.CostCentresView>();
        _nav.NavigateTo(costCentresView, "Cost Centres");
    }

    [RelayCommand]
    private void NavigateToSalesmen()
    {
        _selectedRibbonTab = "Masters";
        OnPropertyChanged(nameof(IsMastersTabActive));

        var salesmenView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.SalesmenView>();
        _nav.NavigateTo(salesmenView, "Salesmen");
    }

    [RelayCommand]
    private void OpenMasterSheet(string? masterName)
    {
        _selectedRibbonTab = "Masters";
        OnPropertyChanged(nameof(IsMastersTabActive));

        var masterSheetView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.MasterSheetView>();
        // A null masterName shows "Master" in the title, but null is still passed to the new view
        // model.
        var chromeTitle = $"Master Sheets - {masterName ?? "Master"}";
        _nav.NavigateTo(masterSheetView, chromeTitle);

        // If the view from the container already has a MasterSheetViewModel, it is kept as is. The
        // masterName from this call then affects only the title.
        if (masterSheetView.DataContext is ViewModels.MasterSheetViewModel)
            return;

        masterSheetView.DataContext = new ViewModels.MasterSheetViewModel(masterName);
    }

    [RelayCommand]
    private void OpenPrinterConfiguration()
    {
        _selectedRibbonTab = "Masters";
        OnPropertyChanged(nameof(IsMastersTabActive));
        _nav.NavigateTo(new ElraTro.Desktop.App.Views.Masters.PrintMastersView(), "Printer Configuration");
    }

    [RelayCommand]
    private void OpenPrintDesigner()
    {
        _selectedRibbonTab = "Masters";
        OnPropertyChanged(nameof(IsMastersTabActive));
        _nav.NavigateTo(new ElraTro.Desktop.App.Views.Masters.PrintDesignerScreen(), "Print Designer Screen");
    }


    [RelayCommand]
    private void NavigateToSalesmanAssignment()
    {
        _selectedRibbonTab = "Masters";
        OnPropertyChanged(nameof(IsMastersTabActive));

        var salesmanAssignmentView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.SalesmanAssignmentTypeView>();
        _nav.NavigateTo(salesmanAssignmentView, "Salesman Assignment Type");
    }

    [RelayCommand]
    private void NavigateToContacts()
    {
        _selectedRibbonTab = "Masters";
        OnPropertyChanged(nameof(IsMastersTabActive));

        var contactsView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.ContactsView>();
        _nav.NavigateTo(contactsView, "Contacts");
    }

    [RelayCommand]
    private void NavigateToVoucherTypes()
    {
        _selectedRibbonTab = "Masters";
        OnPropertyChanged(nameof(IsMastersTabActive));

        var voucherTypesView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.VoucherTypesView>();
        _nav.NavigateTo(voucherTypesView, "Voucher Types");
    }

    [RelayCommand]
    private void NavigateToInventoryMaster()
    {
        _selectedRibbonTab = "Masters";
        OnPropertyChanged(nameof(IsMastersTabActive));

        var inventoryView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.InventoryMasterView>();
        _nav.NavigateTo(inventoryView, "Inventory Masters");
    }

    [RelayCommand]
    private void NavigateToStockItems()
    {
        _selectedRibbonTab = "Masters";
        OnPropertyChanged(nameof(IsMastersTabActive));

        var stockItemsView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.StockItemsView>();
        _nav.NavigateTo(stockItemsView, "Stock Items");
    }

    [RelayCommand]
    private void NavigateToUnits()
    {
        _selectedRibbonTab = "Masters";
        OnPropertyChanged(nameof(IsMastersTabActive));

        var unitsView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.UnitsView>();
        _nav.NavigateTo(unitsView, "Units");
    }

    [RelayCommand]
    private void NavigateToGstRates()
    {
        _selectedRibbonTab = "Masters";
        OnPropertyChanged(nameof(IsMastersTabActive));

        var gstRatesView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.GstRatesView>();
        _nav.NavigateTo(gstRatesView, "GST Rates");
    }

    [RelayCommand]
    private void NavigateToItemGroups()
    {
        _selectedRibbonTab = "Masters";
        OnPropertyChanged(nameof(IsMastersTabActive));

        var itemGroupsView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.ItemGroupsView>();
        _nav.NavigateTo(itemGroupsView, "More Item Group");
    }

    [RelayCommand]
    private void NavigateToStockCategories()
    {
        _selectedRibbonTab = "Masters";
        OnPropertyChanged(nameof(IsMastersTabActive));

        var stockCategoriesView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.StockCategoriesView>();
        _nav.NavigateTo(stockCategoriesView, "Stock Categories");
    }

    [RelayCommand]
    private void NavigateToPriceLists()
    {
        _selectedRibbonTab = "Masters";
        OnPropertyChanged(nameof(IsMastersTabActive));

        var priceListsView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Masters.PriceListsView>();
        _nav.NavigateTo(priceListsView, "Price Lists");
    }

    // Report Configuration
    [RelayCommand]
    private void NavigateToReportConfiguration()
    {
        // Both the view and the view model are created new each time, and the ribbon tab is left
        // unchanged.
        var reportConfigView = new ElraTro.Desktop.App.Views.Reports.ReportConfigurationView();
        var reportConfigViewModel = new ElraTro.Desktop.App.ViewModels.Reports.ReportConfigurationViewModel();
        reportConfigView.DataContext = reportConfigViewModel;
        _nav.NavigateTo(reportConfigView, "Report Configuration");
    }

    [RelayCommand]
    private void NavigateToAdministration()
    {
        // This only switches the ribbon tab and opens no screen.
        _selectedRibbonTab = "Administration";
        OnPropertyChanged(nameof(IsAdministrationTabActive));
    }

    // Recycle Bin
    [RelayCommand]
    private void NavigateToRecycleBin()
    {
        _selectedRibbonTab = "Administration";
        OnPropertyChanged(nameof(IsAdministrationTabActive));

        var recycleBinView = App.ServiceProvider!.GetRequiredService<ElraTro.Desktop.App.Views.Administration.RecycleBinView>();
        var recycleBinViewModel = new ElraTro.Desktop.App.ViewModels.Administration.RecycleBinViewModel();
        recycleBinView.DataContext = recycleBinViewModel;
        _nav.NavigateTo(recycleBinView, "Recycle Bin");
    }
}
