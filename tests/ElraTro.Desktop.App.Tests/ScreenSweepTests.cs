/*
 * Runs one headless UI test that restarts the embedded server on a fresh database, signs the owner
 * in with one new company, then opens each screen from Screens in turn. Open hosts each view model
 * in its own window that carries the main window's data templates. It runs the screen's load step
 * under a time limit, lets Settle wait for busy flags to clear, and collects UI-thread exceptions
 * together with log lines from BindingSink. BindingSink replaces Avalonia's global log sink for
 * the whole sweep and is drained before and after each screen, so a screen's report holds what was
 * logged while it was open. All failing screens are joined into one assertion, so a single run
 * reports every failure.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Host;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.Tests;

/// <summary>
/// Every screen the main window navigates to (and every catalogued report in the generic report
/// screen), as the screen sweep opens them: the view model from the app's services, loaded the way
/// the main window loads it, shown through the main window's data templates, with the owner signed
/// in to the embedded server and one company. A screen fails on an exception, a load that does not
/// finish, or a binding error other than a value that is still null before its data loads.
/// </summary>
public class ScreenSweepTests
{
    /// <summary>
    /// App.Services is dereferenced with !, so the app must be built with its services set before
    /// the test runs; Get throws when a type is not registered.
    /// </summary>
    private static IServiceProvider Sp => App.Services!;
    private static T Get<T>() where T : notnull => Sp.GetRequiredService<T>();

    /// <summary>
    /// The timeout is 1,200,000 ms, or 20 minutes, for the whole sweep. Open caps each screen's
    /// load at 30 s, and Settle can add roughly 15 s more per screen.
    /// </summary>
    [AvaloniaFact(Timeout = 1_200_000)]
    public async Task Every_screen_opens_and_its_bindings_reach_its_view_model()
    {
        // The cast requires the headless app to run under a classic desktop lifetime with a main
        // window whose DataContext is the shell view model; otherwise it throws before the sweep
        // starts.
        var desktop = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        // Each screen's window closes after it; the last one closed must not shut the app down.
        var shutdownMode = desktop.ShutdownMode;
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // ToList snapshots the main window's data templates so every test window maps view models
        // to views exactly as the main window does.
        var templates = desktop.MainWindow!.DataTemplates.ToList();
        // WaitUntilReady is a delegate invoked with !, so the shell must have set it by the time
        // the test runs.
        var shell = (MainWindowViewModel)desktop.MainWindow.DataContext!;
        // The app's own start has finished; the screens get a server on a database of their own.
        await shell.Login.WaitUntilReady!();
        // The registered IEmbeddedHostManager must be the concrete EmbeddedHostManager, or this
        // cast throws.
        var host = (EmbeddedHostManager)Get<IEmbeddedHostManager>();
        // The server is stopped before its database is dropped, and the new database gets a unique
        // name so the sweep starts from a company-free store.
        await host.StopAsync();
        await TestAppBuilder.DropDatabaseAsync(TestAppBuilder.AppDatabase);
        var database = TestAppBuilder.UniqueDatabase();
        // The variable is set process-wide before the host starts again, so anything in this
        // process that reads it afterwards sees the base connection.
        Environment.SetEnvironmentVariable("ELRATRO_PG_CONNECTION", TestAppBuilder.BaseConnection);
        await host.StartAsync(0, database);
        // The sink is installed for the whole sweep and restored in finally, so later tests get
        // the original sink back even when this one throws.
        var sink = new BindingSink();
        var oldSink = Logger.Sink;
        Logger.Sink = sink;
        // Holds one entry per failing screen, made of its label followed by its problems.
        var failures = new List<string>();
        try
        {
            // Sign-in has to come after StartAsync, because login and onboarding go through the
            // app's client to the restarted server.
            var company = await SignInWithOneCompany();
            // Screens open strictly one after another. A failing screen is recorded and the loop
            // moves on, so one broken screen does not hide the rest.
            foreach (var (label, make, load) in Screens(company))
            {
                var problem = await Open(make, load, templates, sink);
                // An entry reads, for example, "License: load did not finish in 30 s".
                if (problem is not null) failures.Add($"{label}: {problem}");
            }
        }
        finally
        {
            Logger.Sink = oldSink;
            desktop.ShutdownMode = shutdownMode;
            // Teardown repeats the startup order: the host stops first, and only then is its
            // database dropped.
            await host.StopAsync();
            await TestAppBuilder.DropDatabaseAsync(database);
            // The app's client now reaches no server: print profiles load through the tests' own clients again.
            ElraTro.Desktop.App.Infrastructure.CompanyPrintProfiles.Client = null;
        }
        // The message is every failure joined by newlines; when the list is empty the assertion
        // passes and the message is unused.
        Assert.True(failures.Count == 0, string.Join("\n", failures));
    }

    /// <summary>
    /// Drives the app's own view models against the fresh server. It logs in with the first known
    /// default password, sets a new one through ChangeDefaultPasswordAsync, creates a
    /// GST-registered company in the wizard, selects it in the switcher and loads branch masters
    /// for its id. The switcher's DTO is returned so screens that take a company get the same
    /// object.
    /// </summary>
    private static async Task<BranoRel.Application.Features.Companies.Dtos.CompanyDto> SignInWithOneCompany()
    {
        var login = Get<LoginViewModel>();
        login.Email = "owner";
        login.Password = DefaultCredentials.KnownDefaults[0];
        await login.LoginAsync();
        login.NewPassword = login.ConfirmNewPassword = "Screens2026x";
        await login.ChangeDefaultPasswordAsync();
        var wizard = Get<OnboardingWizardViewModel>();
        wizard.CompanyName = "Screens Traders";
        // First throws if no listed state contains the text, so the wizard's state list must
        // include it.
        wizard.State = wizard.States.First(s => s.Contains("Karnataka"));
        wizard.IsGstRegistered = true;
        wizard.Gstin = "29ABCDE1234F1Z5";
        await wizard.FinishAsync();
        var switcher = Get<CompanySwitcherViewModel>();
        await switcher.LoadCompaniesAsync();
        // Single relies on the fresh database holding exactly one company with this name; none or
        // two would throw here.
        var company = switcher.Companies.Single(c => c.Name == "Screens Traders");
        switcher.SelectCompany(company);
        // Branch masters are loaded for the new company id only after the switcher has selected
        // it.
        await BranchMasters.LoadAsync(Get<IElraTroClient>(), company.Id);
        return company;
    }

    /// <summary>Shows the screen, loads it and returns what went wrong, or null.</summary>
    private static async Task<string?> Open(Func<ViewModelBase> make, Func<ViewModelBase, Task> load,
        List<Avalonia.Controls.Templates.IDataTemplate> templates, BindingSink sink)
    {
        // Discards anything logged since the previous screen, such as lines from its window
        // closing, so the lines read at the end belong to this screen.
        sink.Take();
        var problems = new List<string>();
        // Marking the exception handled keeps it from being rethrown on the dispatcher. The sweep
        // therefore goes on, and the message becomes one of this screen's problems.
        void OnUiException(object? s, DispatcherUnhandledExceptionEventArgs e) { problems.Add(e.Exception.Message); e.Handled = true; }
        // The handler is attached per screen and detached in finally, so it never writes into a
        // later screen's problem list.
        Dispatcher.UIThread.UnhandledException += OnUiException;
        // Every screen is laid out at the same fixed 1366 by 800 size.
        var w = new Window { Width = 1366, Height = 800 };
        // Without these templates the window would show the view model as text instead of a view,
        // and the "no view" check below would report it.
        foreach (var t in templates) w.DataTemplates.Add(t);
        try
        {
            var vm = make();
            w.Content = vm;
            w.Show();
            // Draining queued dispatcher work applies the template, so the view is in the visual
            // tree before it is looked for.
            Dispatcher.UIThread.RunJobs();
            // Reported when no UserControl appears under the window, meaning no template produced
            // a UserControl view for this view model.
            if (!w.GetVisualDescendants().OfType<UserControl>().Any()) problems.Add("no view");
            var task = load(vm);
            // Races the load against a 30 s delay. An overrunning load is reported but not
            // cancelled, so it keeps running while Settle and later screens proceed.
            if (await Task.WhenAny(task, Task.Delay(30_000)) != task) problems.Add("load did not finish in 30 s");
            else if (task.IsFaulted) problems.Add(task.Exception!.GetBaseException().ToString());
            // Settle runs even after a timeout or a fault, so pending UI work and bindings are
            // processed before the log is read.
            await Settle(vm);
        }
        catch (Exception ex)
        {
            // Catches exceptions thrown synchronously by make, Show or load before it returns its
            // task, and records them with the full stack.
            problems.Add(ex.ToString());
        }
        finally
        {
            Dispatcher.UIThread.UnhandledException -= OnUiException;
            // Errors from Close are swallowed so they cannot replace the problems already found
            // for this screen.
            try { w.Close(); } catch { }
        }
        // A binding whose source value is still null (before data loads) is no failure.
        problems.AddRange(sink.Take().Distinct().Where(b => !b.Contains("Value is null")));
        // Distinct collapses repeated lines, such as one warning per row. Problems are joined with
        // a newline and an indent so they line up under the screen's label, and null means the
        // screen passed.
        return problems.Count == 0 ? null : string.Join("\n    ", problems);
    }

    /// <summary>
    /// Polls up to 150 times at 100 ms each, about 15 s, draining the dispatcher on every pass. It
    /// stops once every public bool IsLoading or IsBusy property is false, but never before the
    /// fifth pass (i &gt; 3). A view model with neither property therefore settles after four
    /// delays, about 0.4 s. One still busy after all passes is simply left as it is.
    /// </summary>
    private static async Task Settle(object vm)
    {
        var busy = vm.GetType().GetProperties().Where(p => p.PropertyType == typeof(bool) && p.Name is "IsLoading" or "IsBusy").ToList();
        for (var i = 0; i < 150; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (i > 3 && !busy.Any(p => (bool)p.GetValue(vm)!)) break;
            await Task.Delay(100);
        }
        // A final drain runs work queued during the last delay.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// A lambda that returns a Task binds to the Func&lt;Task&gt; overload and one calling a void
    /// method binds to the Action overload, so each load step can be awaited the same way.
    /// </summary>
    private static Task Run(Func<Task> f) => f();
    private static Task Run(Action a) { a(); return Task.CompletedTask; }

    /// <summary>
    /// Looks up the command property by name. A missing or null property throws
    /// MissingMemberException, which Open records as a problem. Async relay commands are awaited
    /// through ExecuteAsync; anything else is cast to ICommand and run synchronously, so a property
    /// of another type throws InvalidCastException.
    /// </summary>
    private static Task Cmd(object vm, string command)
    {
        var c = vm.GetType().GetProperty(command)?.GetValue(vm) ?? throw new MissingMemberException(vm.GetType().Name, command);
        if (c is IAsyncRelayCommand ac) return ac.ExecuteAsync(null);
        ((System.Windows.Input.ICommand)c).Execute(null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Loads the day book through its own view model and returns the first voucher's id, or null
    /// when there are none. In that case the print and edit entries skip their load and only the
    /// empty screen is checked.
    /// </summary>
    private static async Task<Guid?> FirstVoucherId()
    {
        var dayBook = Get<DayBookViewModel>();
        await dayBook.LoadVouchersAsync();
        return dayBook.Vouchers.FirstOrDefault()?.Id;
    }

    /// <summary>The main window's navigation targets, each started as its navigation method starts it.</summary>
    private static IEnumerable<(string Label, Func<ViewModelBase> Make, Func<ViewModelBase, Task> Load)> Screens(
        BranoRel.Application.Features.Companies.Dtos.CompanyDto company)
    {
        // Copied into a local so the lambdas below capture the name rather than the whole DTO.
        var name = company.Name;
        // Make resolves the view model from services only when Open calls it, not when the list is
        // built. Several view model types appear more than once with different load arguments,
        // such as voucher categories, report modes and tabs, and each entry is opened and judged
        // as its own screen.
        var screens = new List<(string Label, Func<ViewModelBase> Make, Func<ViewModelBase, Task> Load)>
        {
            ("Login", () => Get<LoginViewModel>(), _ => Task.CompletedTask),
            ("SetupWizard", () => Get<SetupWizardViewModel>(), _ => Task.CompletedTask),
            ("License", () => Get<LicenseViewModel>(), v => ((LicenseViewModel)v).LoadAsync()),
            ("HelpSupport", () => Get<HelpSupportViewModel>(), v => ((HelpSupportViewModel)v).LoadAsync()),
            ("AppUpdate", () => Get<AppUpdateViewModel>(), v => ((AppUpdateViewModel)v).CheckForUpdatesAsync()),
            ("CompanySwitcher", () => Get<CompanySwitcherViewModel>(), v => ((CompanySwitcherViewModel)v).LoadCompaniesAsync()),
            ("OnboardingWizard", () => Get<OnboardingWizardViewModel>(), _ => Task.CompletedTask),
            ("HomeWelcome", () => Get<HomeWelcomeViewModel>(), v => ((HomeWelcomeViewModel)v).RefreshAsync(name, "owner")),
            ("DashboardHome", () => Get<DashboardHomeViewModel>(), v => ((DashboardHomeViewModel)v).RefreshAsync(name, company)),
            ("CompanySettings", () => Get<CompanySettingsViewModel>(), v => ((CompanySettingsViewModel)v).LoadAsync()),
            ("CompanyDataTools", () => Get<CompanyDataToolsViewModel>(), v => ((CompanyDataToolsViewModel)v).LoadAsync()),
            ("DailyStock", () => Get<DailyStockViewModel>(), v => Run(() => ((DailyStockViewModel)v).InitializeAsync(0))),
            ("DailyProduction", () => Get<DailyProductionViewModel>(), v => Run(() => ((DailyProductionViewModel)v).InitializeAsync(0))),
            ("TargetSetup", () => Get<TargetSetupViewModel>(), v => Run(() => ((TargetSetupViewModel)v).InitializeAsync(null, null))),
            ("TargetDashboard", () => Get<TargetDashboardViewModel>(), v => Run(() => ((TargetDashboardViewModel)v).InitializeAsync())),
            ("MarketConnect", () => Get<MarketConnectViewModel>(), v => Run(() => ((MarketConnectViewModel)v).InitializeAsync())),
            ("LoyaltySettings", () => Get<LoyaltySettingsViewModel>(), v => Run(() => ((LoyaltySettingsViewModel)v).InitializeAsync())),
            ("AccountMasterHub", () => Get<AccountMasterHubViewModel>(), _ => Task.CompletedTask),
            ("Ledgers", () => Get<LedgersViewModel>(), v => ((LedgersViewModel)v).LoadLedgersCommand.ExecuteAsync(null)),
            ("AccountGroups", () => Get<AccountGroupsViewModel>(), v => Cmd(v, "LoadGroupsCommand")),
            ("CostCentres", () => Get<CostCentresViewModel>(), v => Cmd(v, "LoadDataCommand")),
            ("Salesmen", () => Get<SalesmenViewModel>(), v => Cmd(v, "LoadSalesmenCommand")),
            ("MasterSheet", () => Get<MasterSheetViewModel>(), v => Run(() => ((MasterSheetViewModel)v).Open("StockItems"))),
            ("PrinterConfiguration", () => Get<PrinterConfigurationViewModel>(), _ => Task.CompletedTask),
            ("PrintDesigner", () => Get<PrintDesignerViewModel>(), _ => Task.CompletedTask),
            ("SalesmanAssignment", () => Get<SalesmanAssignmentViewModel>(), v => Run(() => ((SalesmanAssignmentViewModel)v).LoadAsync())),
            ("Contacts", () => Get<ContactsViewModel>(), v => Cmd(v, "LoadContactsCommand")),
            ("VoucherTypes", () => Get<VoucherTypesViewModel>(), v => Cmd(v, "LoadVoucherTypesCommand")),
            ("InventoryMasterHub", () => Get<InventoryMasterHubViewModel>(), _ => Task.CompletedTask),
            ("StockItems", () => Get<StockItemsViewModel>(), v => Cmd(v, "LoadStockItemsCommand")),
            ("Units", () => Get<UnitsViewModel>(), v => Cmd(v, "LoadUnitsCommand")),
            ("GstRates", () => Get<GstRatesViewModel>(), v => Cmd(v, "LoadRatesCommand")),
            ("ItemGroups (SimpleMaster)", () => Get<SimpleMasterViewModel>(), v => Run(() => ((SimpleMasterViewModel)v).Configure(SimpleMasterKind.ItemGroups))),
            ("StockCategories (SimpleMaster)", () => Get<SimpleMasterViewModel>(), v => Run(() => ((SimpleMasterViewModel)v).Configure(SimpleMasterKind.StockCategories))),
            ("PriceListMatrix", () => Get<PriceListMatrixViewModel>(), v => Run(() => ((PriceListMatrixViewModel)v).InitializeAsync())),
            ("ReportConfiguration", () => Get<ReportConfigurationViewModel>(), v => Run(() => ((ReportConfigurationViewModel)v).InitializeAsync(0))),
            ("Administration", () => Get<AdministrationViewModel>(), v => Cmd(v, "LoadDataCommand")),
            ("RecycleBin", () => Get<RecycleBinViewModel>(), v => Cmd(v, "LoadRecycleBinCommand")),
            ("AuditLogs", () => Get<AuditLogsViewModel>(), v => Cmd(v, "LoadLogsCommand")),
            ("DayBook", () => Get<DayBookViewModel>(), async v => { var d = (DayBookViewModel)v; await d.LoadVoucherTypesAsync(); await d.LoadVouchersAsync(); }),
            ("VoucherEntry (new, default)", () => Get<VoucherEntryViewModel>(), v => ((VoucherEntryViewModel)v).InitializeNewVoucherAsync(null, null)),
            ("VoucherEntry (Sales)", () => Get<VoucherEntryViewModel>(), v => ((VoucherEntryViewModel)v).InitializeNewVoucherAsync(VoucherCategory.Sales)),
            ("VoucherEntry (Receipt)", () => Get<VoucherEntryViewModel>(), v => ((VoucherEntryViewModel)v).InitializeNewVoucherAsync(VoucherCategory.Receipt)),
            ("VoucherEntry (StockJournal)", () => Get<VoucherEntryViewModel>(), v => ((VoucherEntryViewModel)v).InitializeNewVoucherAsync(VoucherCategory.StockJournal)),
            ("ReportsHub", () => Get<ReportsHubViewModel>(), _ => Task.CompletedTask),
            ("FinancialStatement (TB)", () => Get<FinancialStatementViewModel>(), v => ((FinancialStatementViewModel)v).InitializeAsync(FinancialReportMode.TrialBalance, null, null)),
            ("FinancialStatement (P&L)", () => Get<FinancialStatementViewModel>(), v => ((FinancialStatementViewModel)v).InitializeAsync(FinancialReportMode.ProfitAndLoss, null, null)),
            ("FinancialStatement (BS)", () => Get<FinancialStatementViewModel>(), v => ((FinancialStatementViewModel)v).InitializeAsync(FinancialReportMode.BalanceSheet, null, null)),
            ("TradingPl", () => Get<TradingPlViewModel>(), v => Run(() => ((TradingPlViewModel)v).InitializeAsync(null, null))),
            ("LedgerStatement", () => Get<LedgerStatementViewModel>(), v => ((LedgerStatementViewModel)v).InitializeAsync(null, null, fromDate: null, toDate: null)),
            ("VoucherRegister", () => Get<VoucherRegisterViewModel>(), v => ((VoucherRegisterViewModel)v).InitializeAsync(null)),
            ("OutstandingBills", () => Get<OutstandingBillsViewModel>(), v => Run(() => ((OutstandingBillsViewModel)v).InitializeAsync(true))),
            ("BusinessMonitor", () => Get<BusinessMonitorViewModel>(), v => Run(() => ((BusinessMonitorViewModel)v).InitializeAsync())),
            ("PhysicalStock", () => Get<PhysicalStockViewModel>(), v => Run(() => ((PhysicalStockViewModel)v).InitializeAsync())),
            ("PendingSalesOrders", () => Get<PendingSalesOrdersViewModel>(), v => Run(() => ((PendingSalesOrdersViewModel)v).LoadOrdersAsync())),
            ("StockQuery", () => Get<StockQueryViewModel>(), v => Run(() => ((StockQueryViewModel)v).InitializeAsync(null))),
            ("StockMovementReport", () => Get<StockMovementReportViewModel>(), v => Run(() => ((StockMovementReportViewModel)v).LoadReportAsync())),
            ("BarcodePrinting", () => Get<BarcodePrintingViewModel>(), v => Run(() => ((BarcodePrintingViewModel)v).InitializeAsync())),
            ("BarcodeDesigner", () => Get<BarcodeDesignerViewModel>(), _ => Task.CompletedTask),
            ("ReportDesigner", () => Get<ReportDesignerViewModel>(), v => Run(() => ((ReportDesignerViewModel)v).InitializeAsync())),
            ("BomMaster", () => Get<BomMasterViewModel>(), v => Run(() => ((BomMasterViewModel)v).InitializeAsync())),
            ("PosBilling", () => Get<PosBillingViewModel>(), v => Run(() => ((PosBillingViewModel)v).InitializeAsync())),
            ("CashierShifts", () => Get<CashierShiftsViewModel>(), v => Run(() => ((CashierShiftsViewModel)v).InitializeAsync())),
            ("EodDenomination", () => Get<EodDenominationViewModel>(), v => Run(() => ((EodDenominationViewModel)v).InitializeAsync())),
            ("PaymentApprovals", () => Get<PaymentApprovalsViewModel>(), v => { ((PaymentApprovalsViewModel)v).OpenTab(0); return ((PaymentApprovalsViewModel)v).InitializeAsync(); }),
            ("ComplianceHub", () => Get<ComplianceHubViewModel>(), v => Run(() => ((ComplianceHubViewModel)v).InitializeAsync(0))),
            ("TallyImport", () => Get<TallyImportViewModel>(), v => Run(() => ((TallyImportViewModel)v).InitializeAsync())),
            ("ServerConsole", () => Get<ServerConsoleViewModel>(), v => Run(() => ((ServerConsoleViewModel)v).InitializeAsync())),
            ("SyncCenter", () => Get<SyncCenterViewModel>(), v => { var s = (SyncCenterViewModel)v; s.CurrentCompanyId = company.Id; return Run(() => s.LoadStateAsync()); }),
            ("VoucherPrint (sale)", () => Get<VoucherPrintViewModel>(), async v => { var id = await FirstVoucherId(); if (id is { } g) await Run(() => ((VoucherPrintViewModel)v).LoadVoucherAsync(g)); }),
            ("VoucherEntry (edit sale)", () => Get<VoucherEntryViewModel>(), async v => { var id = await FirstVoucherId(); if (id is { } g) await ((VoucherEntryViewModel)v).LoadVoucherForEditAsync(g); }),
            ("SalesReturn", () => Get<SalesReturnViewModel>(), v => Cmd(v, "LoadCommand")),
            ("Exchange", () => Get<ExchangeViewModel>(), v => Cmd(v, "LoadCommand")),
            ("VehiclesDrivers", () => Get<VehiclesDriversViewModel>(), v => Cmd(v, "LoadCommand")),
            ("StockLevels", () => Get<StockLevelsViewModel>(), v => Cmd(v, "LoadCommand")),
            ("DealerLocations (update GPS)", () => Get<DealerLocationsViewModel>(), v => { ((DealerLocationsViewModel)v).MissingOnly = true; return Cmd(v, "LoadCommand"); }),
            ("DealerLocations (locations)", () => Get<DealerLocationsViewModel>(), v => { ((DealerLocationsViewModel)v).SelectedTab = 1; return Cmd(v, "LoadCommand"); }),
            ("Routes", () => Get<RoutesViewModel>(), v => Cmd(v, "LoadCommand")),
            ("LoadSheetRegister", () => Get<LoadSheetRegisterViewModel>(), v => Cmd(v, "LoadCommand")),
            ("LoadSheet (new)", () => Get<LoadSheetViewModel>(), v => Run(() => ((LoadSheetViewModel)v).InitializeAsync(null, null))),
            ("LineReceiptRegister", () => Get<LineReceiptRegisterViewModel>(), v => Cmd(v, "LoadCommand")),
            ("LineReceipt (new)", () => Get<LineReceiptViewModel>(), v => Run(() => ((LineReceiptViewModel)v).InitializeAsync(null, null, false))),
            ("LineReceipt (quick receipt)", () => Get<LineReceiptViewModel>(), v => Run(() => ((LineReceiptViewModel)v).InitializeAsync(null, null, true))),
            ("QuickSalesOrder", () => Get<QuickSalesOrderViewModel>(), v => Cmd(v, "LoadCommand")),
            ("CollectionsBySalesman", () => Get<CollectionsBySalesmanViewModel>(), v => Cmd(v, "LoadCommand")),
            ("BankReconciliation", () => Get<BankReconciliationViewModel>(), v => Cmd(v, "LoadCommand")),
            ("BarcodeGeneration", () => Get<BarcodeGenerationViewModel>(), v => Cmd(v, "LoadCommand")),
            ("DataSecure", () => Get<DataSecureViewModel>(), v => Cmd(v, "LoadCommand")),
            ("GroupReports", () => Get<GroupReportsViewModel>(), _ => Task.CompletedTask),
            ("GroupPaymentApprovals", () => Get<GroupPaymentApprovalsViewModel>(), v => Cmd(v, "LoadCommand")),
            ("Quotations", () => Get<QuotationsViewModel>(), v => Cmd(v, "LoadCommand")),
        };
        // Takes every catalogue definition whose Screen is Generic, or whose value prints as
        // "None", and opens each through GenericReportViewModel under a label like
        // "GenericReport:" followed by its key.
        foreach (var def in ReportCatalog.All.Where(d => d.Screen == ReportScreen.Generic || d.Screen.ToString() == "None"))
            screens.Add(($"GenericReport:{def.Key}", () => Get<GenericReportViewModel>(), v => Run(() => ((GenericReportViewModel)v).Configure(def, null, null))));
        return screens;
    }

    /// <summary>Avalonia log lines: the Binding area at Warning and above, any area at Error and above.</summary>
    private sealed class BindingSink : ILogSink
    {
        /// <summary>
        /// Lines can arrive from any thread that logs, and Take reads them, so both lock on this
        /// list.
        /// </summary>
        private readonly List<string> _lines = new();

        /// <summary>
        /// For example, a Binding warning passes, a Layout warning does not, and an Error from any
        /// area passes.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) =>
            level >= LogEventLevel.Error || (level >= LogEventLevel.Warning && area == LogArea.Binding);

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, Array.Empty<object?>());

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            // Log rechecks the filter itself, so lines below the threshold are dropped even if a
            // caller skips IsEnabled.
            if (!IsEnabled(level, area)) return;
            var i = 0;
            // Fills each {name} placeholder in order with the next property value; placeholders
            // beyond the supplied values are left as written. For example, "{Property} on {Type}"
            // with two values becomes those two values joined by " on ". Open later matches the
            // resulting text against "Value is null".
            var text = System.Text.RegularExpressions.Regex.Replace(messageTemplate, @"\{[^}]+\}",
                m => i < propertyValues.Length ? Convert.ToString(propertyValues[i++]) ?? "null" : m.Value);
            // Each line takes the form "[Warning/Binding] TextBlock: …", with the source's type
            // name, or nothing when the source is null.
            lock (_lines) _lines.Add($"[{level}/{area}] {source?.GetType().Name}: {text}");
        }

        /// <summary>
        /// Copying and clearing under one lock means no line is lost or returned twice between the
        /// copy and the clear.
        /// </summary>
        public List<string> Take()
        {
            lock (_lines)
            {
                var copy = _lines.ToList();
                _lines.Clear();
                return copy;
            }
        }
    }
}
