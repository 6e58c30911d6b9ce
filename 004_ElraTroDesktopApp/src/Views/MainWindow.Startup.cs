/*
 * Sets up the main window at startup and keeps a static table of factories that each build one
 * module view. When the constructor gets a module view factory, it makes a ModuleHostViewModel the
 * DataContext and hands it a callback that opens the command palette. When the window first
 * appears, it applies the theme, refreshes the logo and starts the embedded host. Only after that
 * does it start module initialization, without awaiting it. The command palette is a modal dialog;
 * the module picked in it is passed to the view model's NavigateTo.
 */
using System;using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using ElraTro.Desktop.App.Modules;
using ElraTro.Desktop.App.ViewModels;
namespace ElraTro.Desktop.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Views that form the content of the main window's data templates, one per template.
    /// </summary>
    private static readonly Func<Control>[] TemplateViews =
    {
        () => new ReportConfigurationView(),
        () => new CompanySettingsView(),
        () => new CompanyDataToolsView(),
        () => new DataSecureView(),
        () => new AccountMasterHubView(),
        () => new LedgersView(),
        () => new AccountGroupsView(),
        () => new InventoryMasterHubView(),
        () => new StockItemsView(),
        () => new UnitsView(),
        () => new GstRatesView(),
        () => new CostCentresView(),
        () => new SalesmenView(),
        () => new SalesmanAssignmentView(),
        () => new MasterSheetView(),
        () => new PhysicalStockView(),
        () => new PrinterConfigurationView(),
        () => new PrintDesignerView(),
        () => new BarcodeDesignerView(),
        () => new BarcodeLabelAssignView(),
        () => new PaymentApprovalsView(),
        () => new ContactsView(),
        () => new VoucherTypesView(),
        () => new AdministrationView(),
        () => new RecycleBinView(),
        () => new AuditLogsView(),
        () => new DayBookView(),
        () => new VoucherEntryView(),
        () => new VoucherPrintView(),
        () => new PendingSalesOrdersView(),
        () => new StockQueryView(),
        () => new StockMovementReportView(),
        () => new BarcodePrintingView(),
        () => new BarcodeProfilesView(),
        () => new PrintLayoutDesignerView(),
        () => new ReportDesignerView(),
        () => new LoyaltySettingsView(),
        () => new DailyStockView(),
        () => new DailyProductionView(),
        () => new TargetSetupView(),
        () => new TargetDashboardView(),
        () => new MarketConnectView(),
        () => new PriceListMatrixView(),
        () => new BomMasterView(),
        () => new ReportsHubView(),
        () => new FinancialStatementView(),
        () => new TradingPlView(),
        () => new LedgerStatementView(),
        () => new VoucherRegisterView(),
        () => new OutstandingBillsView(),
        () => new BusinessMonitorView(),
        () => new PosBillingView(),
        () => new CashierShiftsView(),
        () => new EodDenominationView(),
        () => new ComplianceHubView(),
        () => new TallyImportView(),
        () => new ServerConsoleView(),
        () => new SyncCenterView(),
        () => new AppUpdateView(),
        () => new LicenseView(),
        () => new GenericReportView(),
        () => new SimpleMasterView(),
        () => new VehiclesDriversView(),
        () => new DealerLocationsView(),
        () => new StockLevelsView(),
        () => new RoutesView(),
        () => new LoadSheetView(),
        () => new LoadSheetRegisterView(),
        () => new LineReceiptView(),
        () => new LineReceiptRegisterView(),
        () => new CollectionsBySalesmanView(),
        () => new QuickSalesOrderView(),
        () => new SalesReturnView(),
        () => new ExchangeView(),
        () => new QuotationsView(),
        () => new BankReconciliationView(),
        () => new BarcodeGenerationView(),
    };

    /// <summary>
    /// Sets DataContext and wires the Opened event when a module view factory is supplied.
    /// </summary>
    public MainWindow(IModuleViewFactory? moduleViewFactory = null)
    {
        // Loads the window's XAML before any DataContext or event wiring, so later steps work on a
        // built visual tree.
        InitializeComponent();

        // With no factory there is no DataContext and no Opened handler, so none of the startup
        // steps run for this window.
        if (moduleViewFactory is not null)
        {
            // The view model gets OpenCommandPaletteAsync as a delegate, so it can open the
            // palette as a dialog owned by this window.
            DataContext = new ModuleHostViewModel(
                moduleViewFactory,
                openCommandPalette: OpenCommandPaletteAsync);

            // Run DB init and module init once the window is shown on screen.
            Opened += async (_, _) =>
            {
                // These run in order on the UI thread, and the awaited host start finishes before
                // the view model's InitializeAsync is called.
                ApplyThemeFromSettings();
                RefreshCachedLogo();
                // Awaiting here holds back module initialization until the embedded host, if there
                // is one, has started.
                await InitializeDbAndLoadCurrencyAsync();

                // Module init must come after DB is ready.
                if (DataContext is ModuleHostViewModel vm)
                    _ = vm.InitializeAsync();
            };
        }
    }

    /// <summary>
    /// Called through the view model. It builds a new palette for each call and completes only when
    /// the dialog closes or an error is handled.
    /// </summary>
    private async System.Threading.Tasks.Task OpenCommandPaletteAsync()
    {
        try
        {
            var sp = ElraTro.Desktop.App.App.Services;
            var palette = new ElraTro.Desktop.App.Views.CommandPaletteWindow();

            // DataContext is checked when a module is picked, not when the palette opens, so
            // navigation goes to whatever ModuleHostViewModel is current; if there is none, the
            // pick is ignored.
            palette.ModuleSelected += (module) =>
            {
                if (DataContext is ModuleHostViewModel vm)
                {
                    vm.NavigateTo(module);
                }
            };

            // (ActivatorUtilities has no property injection; the palette takes nothing from the
            // container.)
            _ = sp;

            // ShowDialog with this window as owner makes the palette modal, and the await resumes
            // after it closes.
            await palette.ShowDialog(this);
        }
        catch (Exception ex)
        {
            // Failures in building or showing the palette go to debug output and to an error box;
            // they are not rethrown, so the caller's task still completes normally.
            Debug.WriteLine($"OpenCommandPaletteAsync ERROR: {ex}");
            MessageBoxHelper.Error($"Command Palette Error: {ex.Message}", title: "Command Palette");
        }
    }

    /// <summary>No theme setting exists in this version: the window keeps the application's theme.</summary>
    private void ApplyThemeFromSettings() { }

    /// <summary>No company logo is cached in this version: nothing to refresh.</summary>
    private void RefreshCachedLogo() { }

    /// <summary>Starts the embedded server (which creates the database) when the container has one.</summary>
    private async System.Threading.Tasks.Task InitializeDbAndLoadCurrencyAsync()
    {
        // The property pattern matches only a host that is registered and not yet running. If the
        // services container is null, has no host, or the host is already running, nothing happens
        // and the method returns at once.
        if (ElraTro.Desktop.App.App.Services?.GetService(typeof(ElraTro.Desktop.Host.IEmbeddedHostManager))
                is ElraTro.Desktop.Host.IEmbeddedHostManager { IsRunning: false } host)
            await host.StartAsync();
    }
}
