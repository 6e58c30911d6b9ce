using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Core.Hotkeys;
using ElraTro.Desktop.Core.Lan;
using ElraTro.Desktop.Core.Pos;
using ElraTro.Desktop.Core.Printing;
using ElraTro.Desktop.Core.Reports;
using ElraTro.Desktop.Core.Session;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Core.Updates;
using ElraTro.Desktop.Host;
using ElraTro.Desktop.Sync.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace ElraTro.Desktop.App;

/// <summary>
/// Application root: loads the shared resources, builds the service container and opens the main
/// window.
/// </summary>
public class App : Application
{
    /// <summary>
    /// Static service locator for code that cannot receive dependencies through a constructor.
    /// </summary>
    public static IServiceProvider? Services { get; private set; }

    public override void Initialize()
    {
        // Loads App.axaml, which supplies the brushes, fonts, the wrapped-text template and the
        // Fluent and DataGrid styles; resource lookups by key fail if this load is skipped.
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Global UX: all numeric entry boxes select their value on focus.
        NumericEntryGuard.Install(this);
        // The guards are installed before the provider and the main window are created, so none of
        // them can depend on registered services.
        DeleteConfirmGuard.Install();
        ScreenFitGuard.Install();

        var services = new ServiceCollection();
        ConfigureServices(services);
        // Built only after every registration below; later AddSingleton or AddTransient calls on
        // the same collection would not reach this provider. Services stays null until this line
        // runs, so code that reads it earlier must cope with null.
        Services = services.BuildServiceProvider();

        // Only the classic desktop lifetime gets a main window and the error safety net; under any
        // other lifetime the provider is still built but no window opens.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // MainWindowViewModel is a singleton, so this is the same instance any later resolver
            // of it receives, and its ShowUnexpectedError is the one the safety net reports
            // through.
            var viewModel = Services.GetRequiredService<MainWindowViewModel>();
            desktop.MainWindow = new MainWindow
            {
                DataContext = viewModel
            };

            // Surface unexpected errors through the main window view model.
            ErrorSafetyNet.Install(viewModel.ShowUnexpectedError);
        }

        // Called last so the base class runs after MainWindow has been assigned.
        base.OnFrameworkInitializationCompleted();
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        // Singleton: one hotkey menu manager is shared by the whole app.
        services.AddSingleton<IHotkeyMenuManager, HotkeyMenuManager>();

        // Working-date session.
        services.AddSingleton<IWorkingDateService, WorkingDateService>();

        // Shared settings store.
        services.AddSingleton<ISettingsStore>(_ => new LocalSettingsStore());

        // Embedded server host.
        services.AddSingleton<IEmbeddedHostManager, EmbeddedHostManager>();

        // Daily DB safety backups.
        services.AddSingleton<DailyBackupRunner>();

        // API client (outer app talks to the server over HTTP — never the DB
        // directly).
        services.AddElraTroClient(options =>
        {
            // Loopback address with a fixed port; the client can only reach a server listening on
            // this machine at 5178.
            options.BaseUrl = "http://127.0.0.1:5178";
        });
        // The embedded host listens where StartAsync put it; the client's requests follow it there.
        services.ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(b => b.AdditionalHandlers.Insert(0,
            new EmbeddedHostAddressHandler(b.Services.GetRequiredService<IEmbeddedHostManager>(), "http://127.0.0.1:5178"))));

        // Report export used by the shared report workspace.
        services.AddSingleton<IReportExportService, ReportExportService>();

        // POS printing (thermal ESC/POS + spooler transport).
        services.AddSingleton<IEscPosPrintService, EscPosPrintService>();
        // Registered separately from the ESC/POS service so the print transport can be swapped
        // without touching the ESC/POS registration.
        services.AddSingleton<IRawPrinter, WindowsRawPrinter>();

        // POS held bills.
        services.AddSingleton<IHeldBillsManager, HeldBillsManager>();

        // LAN mode: server discovery, pairing and the client registry.
        services.AddSingleton<ILanDiscoveryService, LanDiscoveryService>();
        // Pairing and the client registry are singletons, so the same instances are shared for the
        // whole session.
        services.AddSingleton<ILanPairingService, LanPairingService>();
        services.AddSingleton<ILanClientRegistry, LanClientRegistry>();

        // Sync: conflict resolver, change store and engine.
        services.AddSingleton<ISyncConflictResolver, SyncConflictResolver>();
        // The change store is in-memory, so pending sync changes held here last only for the life
        // of this process.
        services.AddSingleton<ISyncChangeStore, InMemorySyncChangeStore>();
        services.AddSingleton<ISyncEngine, SyncEngine>();

        // App-shell services.
        services.AddSingleton<AppLicenseService>();
        // Factory registration so the settings store comes from the container; the second
        // constructor argument is passed as null and the current AppInfo.Version is handed in.
        services.AddSingleton<IAppUpdateService>(sp =>
            new AppUpdateService(sp.GetRequiredService<ISettingsStore>(), null,
                AppInfo.Version));

        // View models.
        services.AddSingleton<MainWindowViewModel>();
        // View models are transient, so every resolve returns a fresh instance with no state
        // carried over from a previous visit to the screen.
        services.AddTransient<SetupWizardViewModel>();
        services.AddTransient<OnboardingWizardViewModel>();
        services.AddTransient<AccessRecoveryViewModel>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<CompanySwitcherViewModel>();
        services.AddTransient<DashboardHomeViewModel>();
        services.AddTransient<HomeWelcomeViewModel>();
        services.AddTransient<CompanySettingsViewModel>();
        services.AddTransient<CompanyDataToolsViewModel>();
        services.AddTransient<AppUpdateViewModel>();
        services.AddTransient<LicenseViewModel>();
        services.AddTransient<HelpSupportViewModel>();
        // Account masters.
        services.AddTransient<AccountMasterHubViewModel>();
        services.AddTransient<LedgersViewModel>();
        services.AddTransient<AccountGroupsViewModel>();

        // Inventory masters.
        services.AddTransient<InventoryMasterHubViewModel>();
        services.AddTransient<StockItemsViewModel>();
        services.AddTransient<UnitsViewModel>();
        services.AddTransient<GstRatesViewModel>();
        services.AddTransient<CostCentresViewModel>();
        services.AddTransient<SalesmenViewModel>();
        services.AddTransient<SalesmanAssignmentViewModel>();
        services.AddTransient<MasterSheetViewModel>();

        services.AddTransient<PhysicalStockViewModel>();
        services.AddTransient<PrinterConfigurationViewModel>();
        services.AddTransient<PrintDesignerViewModel>();
        services.AddTransient<BarcodeDesignerViewModel>();
        services.AddTransient<BarcodeLabelAssignViewModel>();

        // Group payment approval and reports.
        services.AddTransient<GroupPaymentApprovalsViewModel>();
        services.AddTransient<GroupReportsViewModel>();

        services.AddTransient<BarcodeGenerationViewModel>();
        services.AddTransient<DataSecureViewModel>();

        // Bank reconciliation.
        services.AddTransient<BankReconciliationViewModel>();

        // Commercial setup masters.
        services.AddTransient<QuotationsViewModel>();
        services.AddTransient<VehiclesDriversViewModel>();
        services.AddTransient<DealerLocationsViewModel>();

        // Stock insight.
        services.AddTransient<StockLevelsViewModel>();
        services.AddTransient<RoutesViewModel>();

        // Van-sales operations.
        services.AddTransient<LoadSheetViewModel>();
        services.AddTransient<LoadSheetRegisterViewModel>();
        services.AddTransient<LineReceiptViewModel>();
        services.AddTransient<LineReceiptRegisterViewModel>();
        services.AddTransient<CollectionsBySalesmanViewModel>();

        // Simple retail transactions.
        services.AddTransient<QuickSalesOrderViewModel>();
        services.AddTransient<SalesReturnViewModel>();
        services.AddTransient<ExchangeViewModel>();

        // Retail finishing.
        services.AddTransient<PaymentApprovalsViewModel>();
        services.AddTransient<ContactsViewModel>();

        // Accounting voucher setup.
        services.AddTransient<VoucherTypesViewModel>();

        // Administration shell.
        services.AddTransient<AdministrationViewModel>();
        services.AddTransient<RecycleBinViewModel>();
        services.AddTransient<AuditLogsViewModel>();

        // Voucher entry & reports.
        services.AddTransient<DayBookViewModel>();
        services.AddTransient<VoucherEntryViewModel>();
        services.AddTransient<VoucherPrintViewModel>();
        // Print preview is shared app-wide.
        services.AddSingleton<PrintPreviewService>();
        // Transient: each caller gets its own voucher printer.
        services.AddTransient<VoucherPrinter>();
        // One ShareService instance is shared app-wide.
        services.AddSingleton<ShareService>();

        // POS pending sales orders.
        services.AddTransient<PendingSalesOrdersViewModel>();

        // Inventory reports.
        services.AddTransient<StockQueryViewModel>();
        services.AddTransient<StockMovementReportViewModel>();

        // Barcode printing and print/report designers.
        services.AddTransient<BarcodePrintingViewModel>();
        services.AddTransient<BarcodeProfilesViewModel>();
        services.AddTransient<PrintLayoutDesignerViewModel>();
        services.AddTransient<ReportDesignerViewModel>();

        // Loyalty points.
        services.AddTransient<LoyaltySettingsViewModel>();

        services.AddTransient<DailyStockViewModel>();

        // Direct production entry.
        services.AddTransient<DailyProductionViewModel>();

        // Target management: per-salesman setup grid + dashboard.
        services.AddTransient<TargetSetupViewModel>();
        services.AddTransient<TargetDashboardViewModel>();

        services.AddTransient<MarketConnectViewModel>();

        services.AddTransient<PriceListMatrixViewModel>();

        services.AddTransient<BomMasterViewModel>();

        // Reports & analytics hub + financial statements.
        services.AddTransient<ReportsHubViewModel>();
        services.AddTransient<FinancialStatementViewModel>();
        services.AddTransient<TradingPlViewModel>();

        // Accounts & reporting.
        services.AddTransient<LedgerStatementViewModel>();
        services.AddTransient<VoucherRegisterViewModel>();
        services.AddTransient<OutstandingBillsViewModel>();
        services.AddTransient<BusinessMonitorViewModel>();

        // POS billing, cashier shifts and end-of-day denominations.
        services.AddTransient<PosBillingViewModel>();
        services.AddTransient<CashierShiftsViewModel>();
        services.AddTransient<EodDenominationViewModel>();

        // Compliance & Tally import.
        services.AddTransient<ComplianceHubViewModel>();
        services.AddTransient<TallyImportViewModel>();

        // In-app server console and sync center.
        services.AddTransient<ServerConsoleViewModel>();
        services.AddTransient<SyncCenterViewModel>();

        // Generic report workspace.
        services.AddTransient<GenericReportViewModel>();

        // Report configuration.
        services.AddTransient<ReportConfigurationViewModel>();

        // Generic simple-master workspace.
        services.AddTransient<SimpleMasterViewModel>();
    }
}
