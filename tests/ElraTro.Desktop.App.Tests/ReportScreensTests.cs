/*
 * Drives the financial statements, generic reports, dashboard and GST hub in headless windows, and
 * checks each screen against figures read straight from the server through the client. Each test
 * signs in and posts vouchers dated TrialDay, through TwoLineVoucher or the voucher API. It then
 * builds the view model on the session's client and settings, draws its view, and works it through
 * pickers, key presses and buttons, polling with Shown until the view model settles. Named,
 * Captioned and Texts find controls and visible text in the visual tree. The GSTR-3B test answers
 * the save dialog with SaveDialogAnswer through AnswerFileDialogs, and its finally block binds
 * null again so other tests get the platform's dialogs.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Controls.Platform;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Core.Reports;

namespace ElraTro.Desktop.App.Tests;

/// <summary>
/// The financial statements, generic reports, dashboard and GST hub, each drawn in a window with its
/// view model and worked through its controls, against vouchers dated the 1st of this month.
/// </summary>
public partial class ScreenJobTests
{
    /// <summary>
    /// Named uses Single, so it throws when no control of the type has the name, or when more than
    /// one does. A test then fails at once rather than working the wrong control.
    /// </summary>
    private static T Named<T>(Window window, string name) where T : Control =>
        window.GetVisualDescendants().OfType<T>().Single(c => c.Name == name);

    /// <summary>A button of the screen by its caption.</summary>
    private static Button Captioned(Visual within, string caption) =>
        within.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && (b.Content as string) == caption);

    /// <summary>
    /// Yields only effectively visible TextBlocks, in visual-tree order, and reads a null Text as
    /// an empty string. Callers drop the empty strings before comparing a row's cells.
    /// </summary>
    private static IEnumerable<string> Texts(Visual within) =>
        within.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text ?? "");

    /// <summary>A voucher of the given category, dated the 1st, of two ledger lines.</summary>
    private static async Task<Guid> TwoLineVoucher(Session s, VoucherCategory category, Guid debit, Guid credit, decimal amount, Guid? party = null)
    {
        // Takes the first voucher type the company lists for the category. Each voucher is
        // balanced: the same amount is debited to one ledger and credited to the other.
        var type = (await s.Client.VoucherTypes.GetAllAsync(s.CompanyId)).First(t => t.Category == category);
        // When party is given it goes in as the voucher's party ledger. Without it the voucher
        // names no party.
        return (await s.Client.Vouchers.CreateAsync(s.CompanyId, new CreateVoucherCommand(s.CompanyId, type.Id, TrialDay, null, null, null, Guid.NewGuid(),
            [new VoucherLineInput(debit, BalanceType.Debit, amount, null), new VoucherLineInput(credit, BalanceType.Credit, amount, null)],
            PartyLedgerId: party))).Id;
    }

    /// <summary>
    /// Reads one page of up to 1000 ledgers and takes the first with exactly the given name. First
    /// throws if the name is not on that page.
    /// </summary>
    private static async Task<LedgerDto> Existing(Session s, string name) =>
        (await s.Client.Ledgers.GetAllAsync(s.CompanyId, 1, 1000)).Items.First(l => l.Name == name);

    /// <summary>
    /// The party opens with 500 debit, takes a 1200 sale and a 300 receipt, so it closes at 500 +
    /// 1200 − 300 = 1400 debit. Its row must show these four figures in order.
    /// </summary>
    [AvaloniaFact]
    public async Task A_trial_balance_for_the_month_picked_on_its_chip_shows_each_ledgers_opening_debit_credit_and_closing()
    {
        var s = await SignedIn();
        var party = await Ledger(s, "TB Month Party", "Sundry Debtors", 500);
        var sales = await Existing(s, "Sales Account");
        var cash = await Existing(s, "Cash");
        await TwoLineVoucher(s, VoucherCategory.Sales, party.Id, sales.Id, 1200, party.Id);
        await TwoLineVoucher(s, VoucherCategory.Receipt, cash.Id, party.Id, 300, party.Id);
        var vm = new FinancialStatementViewModel(s.Client, s.Settings, new ReportExportService());
        var window = Draw(new FinancialStatementView { DataContext = vm });
        await vm.InitializeAsync(FinancialReportMode.TrialBalance);

        // The chip's caption is TrialDay's short month name in the invariant culture. Clicking it
        // must set FromDate to TrialDay and ToDate to the month's last day, which
        // TrialDay.AddMonths(1).AddDays(-1) gives: the 30th for a 30-day month.
        var month = TrialDay.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture);
        await Click(Captioned(Named<ItemsControl>(window, "MonthChipList"), month));
        // The chip starts a load, so the test polls until the month is applied, loading has ended
        // and lines exist.
        await Shown(() => vm.FromDate == TrialDay && !vm.IsLoading && vm.HasLines);
        Assert.Equal(TrialDay.AddMonths(1).AddDays(-1), vm.ToDate);

        // Enter on a group row opens it, until the party's own row shows.
        var list = Named<ListBox>(window, "TbList");
        // Each pass selects the first expandable row not yet open and presses Enter on it,
        // repeating until a line with the party's name appears. The cap of 60 passes ends the
        // loop, and then the Shown below fails.
        for (var i = 0; i < 60 && !vm.Lines.Any(l => l.Name == party.Name); i++)
        {
            list.SelectedItem = vm.Lines.First(l => l.CanExpand && !l.IsExpanded);
            // Focus goes to the row's container because the key press is sent to the window and
            // reaches the focused element.
            list.ContainerFromItem(list.SelectedItem)!.Focus();
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        }
        // The party's ListBoxItem may appear only after layout runs, so the test waits for it
        // before taking it with Single.
        await Shown(() => list.GetVisualDescendants().OfType<ListBoxItem>().Any(r => r.DataContext is FinancialLineDisplayItem { Name: "TB Month Party" }));
        var row = list.GetVisualDescendants().OfType<ListBoxItem>().Single(r => r.DataContext is FinancialLineDisplayItem { Name: "TB Month Party" });

        // Reads the server's trial balance over the view's period, so the screen's figures are
        // checked against the server's own.
        var tb = await s.Client.Reports.GetTrialBalanceAsync(s.CompanyId, vm.ToDate, TrialDay);
        var held = tb.Lines.Single(l => l.LedgerId == party.Id);
        // Opening and closing are compared as debit minus credit, so 500 and 1400 are debit
        // balances. The two movements are compared as they stand.
        Assert.Equal((500m, 1200m, 300m, 1400m), (held.OpeningDebit - held.OpeningCredit, held.TransactionDebit, held.TransactionCredit, held.Debit - held.Credit));
        // Balances go through Fmt.Bal and movements through Fmt.Amt, one per kind of column. The
        // Length filter drops empty TextBlocks in the row.
        Assert.Equal(["TB Month Party", Fmt.Bal(500m), Fmt.Amt(1200m), Fmt.Amt(300m), Fmt.Bal(1400m)], Texts(row).Where(t => t.Length > 0));
    }

    /// <summary>
    /// A 1500 cash sale into a new ledger under Sales Accounts must show among direct incomes on
    /// the server, and on the credit side of the screen's trading account.
    /// </summary>
    [AvaloniaFact]
    public async Task The_profit_and_loss_of_a_period_picked_on_its_dates_shows_its_trading_account()
    {
        var s = await SignedIn();
        var income = await Ledger(s, "PL Counter Sales", "Sales Accounts");
        var cash = await Existing(s, "Cash");
        await TwoLineVoucher(s, VoucherCategory.Sales, cash.Id, income.Id, 1500);
        // The server's P&L for the single day is checked before the screen is drawn. A later
        // failure then points at the screen, not the posting.
        var held = await s.Client.Reports.GetProfitAndLossAsync(s.CompanyId, TrialDay, TrialDay);
        Assert.Equal(1500m, held.DirectIncomes.Single(l => l.LedgerId == income.Id).Amount);
        var vm = new FinancialStatementViewModel(s.Client, s.Settings, new ReportExportService());
        var window = Draw(new FinancialStatementView { DataContext = vm });
        await vm.InitializeAsync(FinancialReportMode.ProfitAndLoss);

        // The dates are set on the pickers rather than on the view model, so the pickers' bindings
        // carry them in. Both are TrialDay at midnight, a one-day period.
        Named<CalendarDatePicker>(window, "FromDatePicker").SelectedDate = TrialDay.ToDateTime(TimeOnly.MinValue);
        Named<CalendarDatePicker>(window, "ToDatePicker").SelectedDate = TrialDay.ToDateTime(TimeOnly.MinValue);
        var credit = Named<ListBox>(window, "TradingRightList");
        var debit = Named<ListBox>(window, "TradingLeftList");
        // Waits until both dates are applied and loading has ended. The right list must also show
        // the direct-income total through Fmt.AmtZero, and GrossProfit must equal the server's.
        await Shown(() => (vm.FromDate, vm.ToDate) == (TrialDay, TrialDay) && !vm.IsLoading
            && Texts(credit).Contains(Fmt.AmtZero(held.DirectIncomeTotal)) && vm.GrossProfit == held.GrossProfit);
        // Gross profit is carried over on the debit side and gross loss on the credit side, so the
        // sign of the server's figure chooses which list to search.
        Assert.Contains(held.GrossProfit >= 0 ? "Gross Profit c/o" : "Gross Loss c/o", Texts(held.GrossProfit >= 0 ? debit : credit));
        // The trading total is the server's direct-income total plus closing stock, formatted by
        // Fmt.AmtZero.
        Assert.Equal(Fmt.AmtZero(held.DirectIncomeTotal + held.ClosingStock), vm.TradingTotalText);

        // Enter on the Sales Accounts group opens it onto the ledger the sale went to.
        credit.SelectedItem = vm.TradingRightLines.First(l => l.CanExpand && l.Name == "Sales Accounts");
        credit.ContainerFromItem(credit.SelectedItem)!.Focus();
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await Shown(() => credit.GetVisualDescendants().OfType<ListBoxItem>().Any(r => r.DataContext is TAccountLineItem { Name: "PL Counter Sales" }));
        var row = credit.GetVisualDescendants().OfType<ListBoxItem>().Single(r => r.DataContext is TAccountLineItem { Name: "PL Counter Sales" });
        // The opened child row shows just the ledger name and its amount, 1500 read as "1,500.00".
        Assert.Equal(["PL Counter Sales", "1,500.00"], Texts(row).Where(t => t.Length > 0));
    }

    [AvaloniaFact]
    public async Task A_ledger_movement_report_filtered_to_a_period_and_a_party_is_drilled_into_and_exported()
    {
        var s = await SignedIn();
        var party = await Ledger(s, "GR Movement Party", "Sundry Debtors");
        var other = await Ledger(s, "GR Other Party", "Sundry Debtors");
        var sales = await Existing(s, "Sales Account");
        await TwoLineVoucher(s, VoucherCategory.Sales, party.Id, sales.Id, 2400, party.Id);
        await TwoLineVoucher(s, VoucherCategory.Sales, other.Id, sales.Id, 700, other.Id);
        var vm = new GenericReportViewModel(s.Client, s.Settings, new ReportExportService());
        (Guid? Ledger, string Name, DateOnly? From, DateOnly? To)? opened = null;
        // The handler records the ledger id, name and period the report asks to open, so the
        // double click is checked without a ledger window.
        vm.RequestOpenLedgerStatement += (id, name, from, to) => opened = (id, name, from, to);
        var window = Draw(new GenericReportView { DataContext = vm });
        // Configure takes the catalog entry keyed "ledger-movement". The wait ends when the ledger
        // list holds the party and the status message mentions entries.
        vm.Configure(ReportCatalog.All.Single(r => r.Key == "ledger-movement"));
        await Shown(() => vm.Ledgers.Any(l => l.Id == party.Id) && vm.StatusMessage?.Contains("entries") == true);

        Named<CalendarDatePicker>(window, "FromDatePicker").SelectedDate = TrialDay.ToDateTime(TimeOnly.MinValue);
        Named<CalendarDatePicker>(window, "ToDatePicker").SelectedDate = TrialDay.ToDateTime(TimeOnly.MinValue);
        // Picking the party on the SearchComboBox narrows the report to its ledger. The other
        // party's 700 sale must then drop out of the displayed rows.
        Named<SearchComboBox>(window, "LedgerPicker").SelectedItem = vm.Ledgers.Single(l => l.Id == party.Id);
        var grid = Named<DataGrid>(window, "ReportGrid");
        // PartyRow returns null, despite the !, while no grid row has the party's name among its
        // cells. The wait below relies on that.
        DataGridRow PartyRow() => grid.GetVisualDescendants().OfType<DataGridRow>().FirstOrDefault(r => r.DataContext is ReportGridRow g && g.Cells.Contains(party.Name))!;
        // The period text must read as both dates in dd-MMM-yyyy form joined by " to ".
        await Shown(() => !vm.IsLoading && vm.PeriodText == $"{TrialDay:dd-MMM-yyyy} to {TrialDay:dd-MMM-yyyy}" && PartyRow() is not null
            && !vm.DisplayedRows.Any(r => r.Cells.Contains(other.Name)));
        Assert.Contains("2,400.00", ((ReportGridRow)PartyRow().DataContext!).Cells);

        // A double click on the party's row opens its ledger over the report's period.
        var cell = PartyRow().GetVisualDescendants().OfType<DataGridCell>().First();
        // Two ClickAt calls at the first cell's centre make the double click on the row. The test
        // then expects RequestOpenLedgerStatement to have fired.
        ClickAt(window, cell);
        ClickAt(window, cell);
        await Shown(() => opened is not null);
        // The statement opens for the picked party over the report's own period, TrialDay to
        // TrialDay.
        Assert.Equal((party.Id, party.Name, TrialDay, TrialDay), opened!.Value);

        // The export names its file after "Exported to " in the status message. The test reads the
        // file from that path and deletes it, then checks that the party is in it and the
        // filtered-out party is not.
        await Click(Captioned(window, "Excel"));
        await Shown(() => vm.StatusMessage?.StartsWith("Exported to ") == true);
        var file = vm.StatusMessage!["Exported to ".Length..];
        var sheet = await File.ReadAllTextAsync(file);
        File.Delete(file);
        Assert.Contains(party.Name, sheet);
        Assert.DoesNotContain(other.Name, sheet);
    }

    [AvaloniaFact]
    public async Task The_dashboards_cash_tile_shows_the_cash_in_hand_and_opens_its_report()
    {
        var s = await SignedIn();
        var cash = await Existing(s, "Cash");
        var sales = await Existing(s, "Sales Account");
        await TwoLineVoucher(s, VoucherCategory.Sales, cash.Id, sales.Id, 900);
        var vm = new DashboardHomeViewModel(s.Settings, s.Client);
        string? opened = null;
        vm.OpenReportRequested += key => opened = key;
        var window = Draw(new DashboardHomeView { DataContext = vm });
        // Pending jobs run after RefreshAsync so the tiles are bound to the refreshed figures
        // before they are read.
        await vm.RefreshAsync(null, null);
        Dispatcher.UIThread.RunJobs();

        // The 900 sale is only a lower bound on the cash balance, so the tile is compared with the
        // server's KPI rather than 900.
        var kpis = (await s.Client.Reports.GetDetailedDashboardAsync(s.CompanyId, null, 10)).Kpis;
        Assert.True(kpis.CashBalance >= 900);
        var tile = Named<ItemsControl>(window, "MoneyTileList").GetVisualDescendants().OfType<Button>()
            .Single(b => b.DataContext is MoneyTile { Title: "Cash in hand" });
        // The tile reads its title, the balance as "₹" with no decimals in Fmt.India's grouping,
        // and "All cash ledgers", in that order.
        Assert.Equal(["Cash in hand", "₹" + kpis.CashBalance.ToString("N0", Fmt.India), "All cash ledgers"], Texts(tile));
        await Click(tile);
        // Clicking the tile raises OpenReportRequested with its report's catalog key.
        Assert.Equal("cash-bank-summary", opened);

        // The report the tile names lists the cash ledger with the same balance.
        var report = new GenericReportViewModel(s.Client, s.Settings, new ReportExportService());
        // The key goes back into the catalog to build that report. Its rows must list Cash at the
        // KPI's balance, formatted by Fmt.Bal.
        report.Configure(ReportCatalog.All.Single(r => r.Key == opened));
        await Shown(() => report.StatusMessage?.Contains("entries") == true);
        Assert.Contains(report.DisplayedRows, r => r.Cells.Contains("Cash") && r.Cells.Contains(Fmt.Bal(kpis.CashBalance)));
    }

    /// <summary>
    /// The save dialog as the user answers it: the file goes to the path given here. (Avalonia lets
    /// no test class implement its storage interfaces, so the answer is a proxy of them.)
    /// </summary>
    private sealed class SaveDialogAnswer(string path) : IStorageProviderFactory
    {
        /// <summary>
        /// Keeps the file name the app suggested in the last save picker, for the test to check.
        /// </summary>
        public string? Suggested { get; private set; }

        public IStorageProvider CreateProvider(TopLevel topLevel)
        {
            // The provider is a DispatchProxy, so every call on it reaches Answer.Reply. The Reply
            // set here answers SaveFilePickerAsync with a file proxy and CanSave with true.
            var provider = DispatchProxy.Create<IStorageProvider, Answer>();
            ((Answer)(object)provider).Reply = (method, args) =>
            {
                // Any member but the save picker and CanSave returns null.
                if (method.Name != nameof(IStorageProvider.SaveFilePickerAsync)) return method.Name == "get_CanSave" ? true : null;
                // The save picker's first argument is its options, and the suggested name is taken
                // from them.
                Suggested = ((FilePickerSaveOptions)args![0]!).SuggestedFileName;
                // The file proxy gives the test's path as Path and its file name as Name. Its
                // OpenWriteAsync creates or overwrites that file, so what the app writes lands
                // where the test reads it.
                var file = DispatchProxy.Create<IStorageFile, Answer>();
                ((Answer)(object)file).Reply = (m, _) => m.Name switch
                {
                    "get_Path" => new Uri(path),
                    "get_Name" => Path.GetFileName(path),
                    nameof(IStorageFile.OpenWriteAsync) => Task.FromResult<Stream>(File.Create(path)),
                    _ => null,
                };
                // The picker's result is the file proxy in a completed task, the shape
                // SaveFilePickerAsync returns.
                return Task.FromResult<IStorageFile?>(file);
            };
            return provider;
        }

        /// <summary>
        /// DispatchProxy.Create needs a class that is not sealed and has a parameterless
        /// constructor. Invoke hands every call and its arguments to Reply, whose default answer is
        /// null.
        /// </summary>
        public class Answer : DispatchProxy
        {
            public Func<MethodInfo, object?[]?, object?> Reply { get; set; } = (_, _) => null;
            protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => Reply(targetMethod!, args);
        }
    }

    /// <summary>Has the app's file dialogs answered by the given factory (null: by the platform again).</summary>
    private static void AnswerFileDialogs(IStorageProviderFactory? factory)
    {
        // Avalonia's service locator is public only at run time.
        var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
        // Calls the locator's Bind<IStorageProviderFactory>() and then ToConstant with the
        // factory, so later requests for the factory get this instance.
        var binding = locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(locator, null)!;
        binding.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(binding, [factory]);
    }

    /// <summary>
    /// A cash sale of 2 of an item at 1000 each, 2000 in all, must reach GSTR-3B's outward taxable
    /// supplies. The tab's figures and the JSON saved through the modal must match the server.
    /// </summary>
    [AvaloniaFact]
    public async Task Gstr3b_loaded_from_its_tab_for_a_chosen_month_is_saved_as_portal_json()
    {
        var s = await SignedIn();
        var item = await Item(s, "3B Steel Kettle", 1000);
        var cash = await Existing(s, "Cash");
        var sales = await Existing(s, "Sales Account");
        var type = (await s.Client.VoucherTypes.GetAllAsync(s.CompanyId)).First(t => t.Category == VoucherCategory.Sales);
        await s.Client.Vouchers.CreateAsync(s.CompanyId, new CreateVoucherCommand(s.CompanyId, type.Id, TrialDay, null, null, null, Guid.NewGuid(),
            [new(cash.Id, BalanceType.Debit, 2000, null), new(sales.Id, BalanceType.Credit, 2000, null)],
            [new VoucherItemLineInput(item, 2, 1000, 2000, null, false)], BuyerName: "Walk-in Meera"));
        // The month's last day is the 1st of next month less one day: the 31st for a 31-day month.
        var monthEnd = TrialDay.AddMonths(1).AddDays(-1);
        var held = await s.Client.Compliance.GetGstr3bAsync(s.CompanyId, TrialDay, monthEnd);
        Assert.True(held.OutwardTaxableSupplies.TaxableValue >= 2000 && held.OutwardTaxableSupplies.CgstAmount >= 180);
        // The JSON is saved as gstr3b.json in a fresh temp directory. The dialog answer is bound
        // before the hub is built.
        var path = Path.Combine(Directory.CreateTempSubdirectory("elratro-gstr3b-").FullName, "gstr3b.json");
        var dialog = new SaveDialogAnswer(path);
        AnswerFileDialogs(dialog);
        try
        {
            var vm = new ComplianceHubViewModel(s.Client, s.Settings);
            var window = Draw(new ComplianceHubView { DataContext = vm });
            // The hub loads GSTR-1 as soon as it opens, so that status is awaited before the dates
            // change.
            await Shown(() => vm.StatusMessage.StartsWith("GSTR-1 loaded"));

            Named<CalendarDatePicker>(window, "FromDatePicker").SelectedDate = TrialDay.ToDateTime(TimeOnly.MinValue);
            Named<CalendarDatePicker>(window, "ToDatePicker").SelectedDate = monthEnd.ToDateTime(TimeOnly.MinValue);
            var tabs = Named<TabControl>(window, "ComplianceTabs");
            // Selecting the GSTR-3B tab by its header starts its load for the picked dates. The
            // view model must then report tab index 1.
            tabs.SelectedItem = tabs.Items.OfType<TabItem>().Single(t => (string?)t.Header == "GSTR-3B");
            await Shown(() => vm.StatusMessage.StartsWith("GSTR-3B loaded"));
            Assert.Equal((TrialDay, monthEnd, 1), (vm.FromDate, vm.ToDate, vm.SelectedTabIndex));
            var figures = Texts(Named<Grid>(window, "Gstr3bFigures")).ToList();
            // Each of the server's figures must appear in the figures grid as "₹" and N2 format in
            // the current culture.
            foreach (var amount in new[] { held.OutwardTaxableSupplies.TaxableValue, held.OutwardTaxableSupplies.CgstAmount, held.OutwardTaxableSupplies.SgstAmount, held.NetTaxPayable })
                Assert.Contains($"₹{amount:N2}", figures);

            // Export JSON opens a modal. Its "Save…" button goes through the save picker, which
            // SaveDialogAnswer answers.
            await Click(Captioned(window, "Export JSON"));
            await Shown(() => vm.IsJsonModalOpen);
            await Click(Captioned(window, "Save…"));
            await Shown(() => vm.StatusMessage.StartsWith("Saved "));
            // The suggested name is GSTR3B_ followed by TrialDay's two-digit month and four-digit
            // year.
            Assert.Equal($"GSTR3B_{TrialDay:MMyyyy}.json", dialog.Suggested);
            // The saved file is compared with the server's portal JSON for the same period as
            // parsed JSON trees, so text formatting does not matter.
            using var portal = await s.Client.HttpClient.GetAsync(
                $"api/v1/companies/{s.CompanyId}/reports/gstr3b/portal-json?fromDate={TrialDay:yyyy-MM-dd}&toDate={monthEnd:yyyy-MM-dd}");
            Assert.True(System.Text.Json.Nodes.JsonNode.DeepEquals(
                System.Text.Json.Nodes.JsonNode.Parse(await portal.Content.ReadAsStringAsync()),
                System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(path))));
        }
        finally
        {
            AnswerFileDialogs(null);
        }
    }

    [AvaloniaFact]
    public async Task Gstr1_json_exported_with_a_branch_gstin_picked_is_that_gstins_return()
    {
        var owner = await SignedIn();                                         // a company of its own: its second GSTIN is a branch's
        var settings = new ElraTro.Desktop.Core.Settings.LocalSettingsStore(Path.Combine(Directory.CreateTempSubdirectory("elratro-two-gstins-").FullName, "settings.json"));
        // The wizard builds a GST-registered company in Karnataka that the owner holds. It writes
        // to a settings store of its own.
        var wizard = new OnboardingWizardViewModel(owner.Client, settings) { CompanyName = "Two Gstin Traders", IsGstRegistered = true, Gstin = "29ABCDE1234F4Z2" };
        wizard.State = wizard.States.First(x => x.Contains("Karnataka"));
        await wizard.FinishAsync();
        var company = (await owner.Client.Companies.GetAllAsync()).Single(c => c.Name == "Two Gstin Traders");
        // Setting ActiveCompanyId in that store points the new session's screens at the new
        // company.
        settings.Set("ActiveCompanyId", company.Id);
        var s = new Session(owner.Client, settings, company.Id);
        // The branch brings a second GSTIN to the company. If the post fails, the response body is
        // the assertion's message.
        using (var branch = await System.Net.Http.Json.HttpClientJsonExtensions.PostAsJsonAsync(s.Client.HttpClient, $"api/v1/companies/{s.CompanyId}/branches",
            new { BranchCode = "PUN", BranchName = "Pune Depot", State = "Maharashtra", Gstin = "27ABCDE1234F1Z7", IsHeadquarters = true }))
            Assert.True(branch.IsSuccessStatusCode, await branch.Content.ReadAsStringAsync());
        var monthEnd = TrialDay.AddMonths(1).AddDays(-1);

        var vm = new ComplianceHubViewModel(s.Client, s.Settings);
        var window = Draw(new ComplianceHubView { DataContext = vm });
        await Shown(() => vm.StatusMessage.StartsWith("GSTR-1 loaded"));
        Named<CalendarDatePicker>(window, "FromDatePicker").SelectedDate = TrialDay.ToDateTime(TimeOnly.MinValue);
        Named<CalendarDatePicker>(window, "ToDatePicker").SelectedDate = monthEnd.ToDateTime(TimeOnly.MinValue);
        // The GSTIN picker is the ComboBox whose ItemsSource is GstinChoices itself, matched by
        // reference.
        var picker = window.GetVisualDescendants().OfType<ComboBox>().Single(c => ReferenceEquals(c.ItemsSource, vm.GstinChoices));
        // Choices begin with the GSTIN. Picking the branch's reloads GSTR-1, and the wait checks
        // that load along with the dates.
        picker.SelectedItem = vm.GstinChoices.Single(g => g.StartsWith("27ABCDE1234F1Z7"));
        await Shown(() => vm.StatusMessage.StartsWith("GSTR-1 loaded") && (vm.FromDate, vm.ToDate) == (TrialDay, monthEnd));

        await Click(Captioned(window, "Export JSON"));
        await Shown(() => vm.IsJsonModalOpen);
        // The modal's JSON must name the branch GSTIN under "gstin". It must also equal the
        // server's portal JSON for that GSTIN and period.
        var exported = System.Text.Json.Nodes.JsonNode.Parse(vm.JsonModalContent)!;
        Assert.Equal("27ABCDE1234F1Z7", (string?)exported["gstin"]);
        using var portal = await s.Client.HttpClient.GetAsync(
            $"api/v1/companies/{s.CompanyId}/reports/gstr1/portal-json?fromDate={TrialDay:yyyy-MM-dd}&toDate={monthEnd:yyyy-MM-dd}&gstin=27ABCDE1234F1Z7");
        Assert.True(System.Text.Json.Nodes.JsonNode.DeepEquals(System.Text.Json.Nodes.JsonNode.Parse(await portal.Content.ReadAsStringAsync()), exported));
    }
}
