/*
 * Drives the voucher register, target dashboard, line receipt entry, line receipt register and
 * Tally import screens. Each view is drawn in a headless Avalonia window with its view model as
 * data context, and controls are found by name, watermark, content or header. They are filled in
 * and their buttons pressed through Click. Every test then reads the result back from the server
 * through the client or raw API calls, so it proves the screen's action was saved and not only
 * shown. Lookups run pending dispatcher jobs first, so they see the layout the previous action
 * produced. Sign-in, Ledger, Until and TrialDay come from the shared session helpers of
 * ScreenJobTests.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BranoRel.Application.Features.AddOns.Targets.Dtos;
using BranoRel.Application.Features.RouteCollections;
using BranoRel.Application.Features.Routes;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Reports;

namespace ElraTro.Desktop.App.Tests;

/// <summary>
/// The voucher register, target dashboard, line receipt and Tally screens, each drawn in a headless
/// window and driven through its controls.
/// </summary>
public partial class ScreenJobTests
{
    /// <summary>
    /// Binds the view model before showing, so bindings resolve on the first layout. Running the
    /// dispatcher's jobs lets the window build and lay out its controls before any test looks for
    /// them.
    /// </summary>
    private static Window Draw(Control view, object vm)
    {
        view.DataContext = vm;
        var window = new Window { Width = 1366, Height = 900, Content = view };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Pending jobs run first so bindings and layout from the last action have landed. Only
    /// effectively visible controls count, so hidden copies (a collapsed panel, an inner control of
    /// a closed section) cannot make a Single lookup fail or pick the wrong one.
    /// </summary>
    private static IEnumerable<T> All<T>(Window window) where T : Control
    {
        Dispatcher.UIThread.RunJobs();
        return window.GetVisualDescendants().OfType<T>().Where(c => c.IsEffectivelyVisible);
    }

    /// <summary>
    /// Compares the text with Content as an object, so only buttons whose content is that exact
    /// string match, not buttons whose content is a control. Single throws when no visible button,
    /// or more than one, carries the text.
    /// </summary>
    private static Button ButtonOf(Window window, string content) => All<Button>(window).Single(b => content.Equals(b.Content));

    /// <summary>
    /// Matches on the exact watermark among visible text boxes; two visible boxes with the same
    /// watermark make Single throw.
    /// </summary>
    private static TextBox BoxOf(Window window, string watermark) => All<TextBox>(window).Single(t => t.Watermark == watermark);

    /// <summary>
    /// Date pickers are told apart by their watermark, such as "From", "To" or "Date".
    /// </summary>
    private static CalendarDatePicker PickerOf(Window window, string watermark) => All<CalendarDatePicker>(window).Single(p => p.Watermark == watermark);

    /// <summary>
    /// Posts a balanced two-line voucher: the same amount is debited to one ledger and credited to
    /// another. It uses the first voucher type of the category and returns the new voucher's id.
    /// Each call passes a fresh Guid.
    /// </summary>
    private static async Task<Guid> LedgerVoucher(Session s, VoucherCategory category, DateOnly date, string narration,
        Guid debit, Guid credit, decimal amount)
    {
        var type = (await s.Client.VoucherTypes.GetAllAsync(s.CompanyId)).First(t => t.Category == category);
        return (await s.Client.Vouchers.CreateAsync(s.CompanyId, new CreateVoucherCommand(s.CompanyId, type.Id, date, narration, null, null,
            Guid.NewGuid(), [new(debit, BalanceType.Debit, amount, null), new(credit, BalanceType.Credit, amount, null)]))).Id;
    }

    /// <summary>
    /// Three vouchers share one narration, but only one is a payment inside the chosen month. The
    /// search text alone cannot narrow the list to the expected single row; the category and period
    /// filters must do it.
    /// </summary>
    [AvaloniaFact]
    public async Task The_voucher_register_lists_the_chosen_type_for_the_chosen_period()
    {
        var s = await SignedIn();
        var cash = (await s.Client.Ledgers.GetAllAsync(s.CompanyId)).Items.First(l => l.Name == "Cash").Id;
        var rent = (await Ledger(s, "Register Rent", "Indirect Expenses")).Id;
        // The only voucher the register should list: a payment dated inside the From–To period.
        var shown = await LedgerVoucher(s, VoucherCategory.Payment, TrialDay, "register rent", rent, cash, 700);
        // Same category and narration, but dated a month earlier, outside the period, so the date
        // filter must drop it.
        await LedgerVoucher(s, VoucherCategory.Payment, TrialDay.AddMonths(-1), "register rent", rent, cash, 300);
        // Dated inside the period, but a receipt, so the category filter must drop it.
        await LedgerVoucher(s, VoucherCategory.Receipt, TrialDay, "register rent", cash, rent, 500);
        var vm = new VoucherRegisterViewModel(s.Client, s.Settings, new ReportExportService());
        var window = Draw(new VoucherRegisterView(), vm);

        // Found by its name over all descendants rather than through All, so no visibility filter
        // applies here.
        window.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Name == "CategoryPicker").SelectedItem = VoucherCategory.Payment;
        PickerOf(window, "From").SelectedDate = TrialDay.ToDateTime(TimeOnly.MinValue);
        // The last day of the trial month: one month after the 1st, minus one day.
        PickerOf(window, "To").SelectedDate = TrialDay.AddMonths(1).AddDays(-1).ToDateTime(TimeOnly.MinValue);
        // Load fetches the list for the category and period; the search text typed afterwards only
        // narrows what was loaded.
        await Click(ButtonOf(window, "Load"));
        BoxOf(window, "Search").Text = "register rent";
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("Payment Register", vm.CategoryTitle);
        var row = Assert.Single(vm.Vouchers);
        var voucher = await s.Client.Vouchers.GetByIdAsync(s.CompanyId, shown);
        // The row is checked against the number the server gave the voucher, as well as against
        // its date and amount.
        Assert.Equal((voucher!.VoucherNumber, TrialDay, 700m), (row.VoucherNumber, row.VoucherDate, row.Amount));
        Assert.Equal(2, vm.MonthRows.Count);
        Assert.Contains(All<TextBlock>(window), t => t.Text == row.VoucherNumber);
        // The register shows dates as dd-MMM-yyyy, for example 01-Jan-2025 for the 1st of January.
        Assert.Contains(All<TextBlock>(window), t => t.Text == $"{TrialDay:dd-MMM-yyyy}");
    }

    [AvaloniaFact]
    public async Task A_target_month_picked_on_its_chip_takes_its_actual_expenses()
    {
        var s = await SignedIn();
        var vm = new TargetDashboardViewModel(s.Client, s.Settings, new ReportExportService());
        var window = Draw(new TargetDashboardView(), vm);
        // Initialisation runs after the window is drawn, so the month chips exist when the test
        // looks for them.
        await vm.InitializeAsync();

        // The chip shows the month's short name, formatted here in the invariant culture so the
        // lookup does not depend on the machine's language.
        var chip = ButtonOf(window, TrialDay.ToString("MMM", CultureInfo.InvariantCulture));
        await Click(chip);
        // Waits until loading has finished and the chip has the "active" class, meaning that month
        // is selected, before editing its expenses.
        await Until(() => !vm.IsLoading && chip.Classes.Contains("active"));
        await Click(ButtonOf(window, "Edit expenses"));
        // The actual-expense boxes are only visible after "Edit expenses" is pressed, so these
        // lookups must come after that click.
        BoxOf(window, "Actual labour").Text = "4800";
        BoxOf(window, "Actual electricity").Text = "1200";
        await Click(ButtonOf(window, "Save expenses"));

        Assert.Null(vm.ErrorMessage);
        var end = TrialDay.AddMonths(1).AddDays(-1);
        // Reads the dashboard straight from the API for the whole month, from the 1st to its last
        // day. This confirms the typed costs were saved, not only held in the view model.
        var held = await ErpApi.GetAsync<TargetPerformanceDashboardDto>(s.Client.HttpClient,
            $"api/v1/targets/dashboard?companyId={s.CompanyId}&fromDate={TrialDay:yyyy-MM-dd}&toDate={end:yyyy-MM-dd}");
        Assert.Equal((4800m, 1200m), (held!.GpNpAnalysis.ActualLabourCost, held.GpNpAnalysis.ActualElectricityCost));
    }

    /// <summary>The one dialog the window has open (a confirmation, a line receipt, a hand-over), once it shows.</summary>
    private static async Task<Window> Dialog(Window owner, Func<Window, bool> which)
    {
        // Waits until the owner has a matching owned window, then runs jobs so its content is laid
        // out. Single fails if two owned windows match.
        await Until(() => owner.OwnedWindows.Any(which));
        Dispatcher.UIThread.RunJobs();
        return owner.OwnedWindows.Single(which);
    }

    [AvaloniaFact]
    public async Task A_line_receipt_is_posted_from_a_route_with_one_customer_part_paid()
    {
        var s = await SignedIn();
        // Makes a fresh route and puts two debtors on it: one with an opening balance of 1000 that
        // will be part paid, and one with 600 that will be paid in full.
        var route = await s.Client.HttpClient.PostAsync<SalesRouteDto>($"api/v1/companies/{s.CompanyId}/sales-routes",
            new SaveSalesRouteRequest("Receipt Line", "RCL", "Town", "Mon", null, null));
        var (part, full) = (await Ledger(s, "Line Customer Part", "Sundry Debtors", 1000), await Ledger(s, "Line Customer Full", "Sundry Debtors", 600));
        await s.Client.HttpClient.PutAsync<AssignRouteCustomersResultDto>($"api/v1/companies/{s.CompanyId}/sales-routes/customers",
            new AssignRouteCustomersRequest(route.Id, [part.Id, full.Id]));
        var vm = new LineReceiptViewModel(s.Client, s.Settings);
        var window = Draw(new LineReceiptView(), vm);
        await vm.InitializeAsync();

        PickerOf(window, "Date").SelectedDate = TrialDay.ToDateTime(TimeOnly.MinValue);
        All<ComboBox>(window).Single(c => c.PlaceholderText == "Route").SelectedItem = vm.Routes.Single(r => r.Id == route.Id);
        // Picking the route loads its customers in the background; the test waits until both are
        // listed and loading has stopped.
        await Until(() => vm.Visible.Count == 2 && !vm.IsLoading);
        foreach (var name in new[] { "Line Customer Full", "Line Customer Part" })
            All<CheckBox>(window).Single(c => name.Equals(c.Content)).IsChecked = true;
        // The amount box is picked by its row's data context, so only the part-paid customer's box
        // is changed. The full customer gets no typed amount, and the assertions below expect the
        // whole 600 on that line.
        All<TextBox>(window).Single(t => t.Watermark == "Amount received" && t.DataContext is LineReceiptCustomerRow { Name: "Line Customer Part" }).Text = "400";
        All<TextBox>(window).Single(t => t.Watermark == "Remarks").Text = "Monday line";
        await Click(ButtonOf(window, "Post receipt"));
        // The first dialog is the confirmation, told apart from the posted receipt window by its
        // type.
        var confirm = await Dialog(window, w => w is not LineReceiptWindow);
        // The part-paid customer owed 1000 and pays 400, so 1000 − 400 = 600 stays due.
        Assert.Contains("Rs. 600.00 stays due (part payments)", confirm.GetVisualDescendants().OfType<SelectableTextBlock>().Single().Text);
        await Click(confirm.GetVisualDescendants().OfType<Button>().Single(b => "Post receipt".Equals(b.Content)));
        // Confirming opens the receipt window; the test waits for its success line before closing
        // it.
        var posted = await Dialog(window, w => w is LineReceiptWindow);
        await Until(() => posted.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith("✔ Cash receipt") == true));
        posted.Close();

        // Finds the saved collection by its day and route; Single expects exactly one for this
        // fresh route.
        var summary = (await s.Client.HttpClient.RouteCollectionsAsync(s.CompanyId, TrialDay, TrialDay, route.Id)).Single();
        var held = await s.Client.HttpClient.RouteCollectionAsync(s.CompanyId, summary.Id);
        // The total 1000 is 600 from the full customer plus 400 from the part-paid one.
        Assert.Equal(("Monday line", 1000m), (held!.Remarks, held.TotalAmount));
        // Sorted by name so the check does not depend on the server's line order. The full
        // customer has 600 paid and 0 left; the part-paid one has 400 paid and 600 left.
        Assert.Equal([("Line Customer Full", 600m, 0m), ("Line Customer Part", 400m, 600m)],
            held.Lines.Select(l => (l.Name, l.Amount, l.BalanceAfter)).OrderBy(l => l.Name));
    }

    [AvaloniaFact]
    public async Task A_line_receipt_opened_from_the_register_is_handed_over()
    {
        var s = await SignedIn();
        var party = await Ledger(s, "Register Line Party", "Sundry Debtors", 500);
        // Uses the first route-collection cash ledger that is not a bank.
        var cash = (await s.Client.HttpClient.RouteCollectionCashLedgersAsync(s.CompanyId)).First(c => !c.IsBank);
        // Creates the collection directly through the API for 500, the party's whole opening
        // balance, so the register has a receipt still with the line manager.
        var made = await s.Client.HttpClient.CreateRouteCollectionAsync(s.CompanyId, new CreateRouteCollectionRequest(TrialDay, null, null,
            "Register Ravi", null, cash.Id, null, Guid.NewGuid(), [new RouteCollectionEntryRequest(party.Id, 500, null!)]));
        var vm = new LineReceiptRegisterViewModel(s.Client, s.Settings);
        var window = Draw(new LineReceiptRegisterView(), vm);

        // The chained assignment sets both From and To to the trial day.
        PickerOf(window, "From").SelectedDate = PickerOf(window, "To").SelectedDate = TrialDay.ToDateTime(TimeOnly.MinValue);
        // The status filter is the combo box currently showing "All"; switching it to "With line
        // manager" lists only collections not yet handed over.
        All<ComboBox>(window).Single(c => Equals(c.SelectedItem, "All")).SelectedItem = "With line manager";
        await Until(() => !vm.IsLoading);
        await Click(ButtonOf(window, "Refresh"));
        BoxOf(window, "Search").Text = "Register Ravi";
        // Assert.Single proves the search narrowed the list to the one collection before it is
        // selected in the grid.
        All<DataGrid>(window).Single().SelectedItem = Assert.Single(vm.Rows);
        await Click(ButtonOf(window, "Open"));
        var receipt = await Dialog(window, w => w is LineReceiptWindow);
        await Until(() => receipt.GetVisualDescendants().OfType<Button>().Any(b => "🤝 Hand over to office…".Equals(b.Content)));
        await Click(receipt.GetVisualDescendants().OfType<Button>().Single(b => "🤝 Hand over to office…".Equals(b.Content)));
        // The hand-over dialog is the receipt window's only owned window.
        var handOver = await Dialog(receipt, _ => true);
        handOver.GetVisualDescendants().OfType<TextBox>().Single(t => t.Watermark == "Office cashier's name").Text = "Office Meena";
        await Click(handOver.GetVisualDescendants().OfType<Button>().Single(b => "Confirm hand-over".Equals(b.Content)));
        // Once handed over, the collection no longer matches the "With line manager" filter, so
        // the list empties. Waiting for that proves the register refreshed.
        await Until(() => vm.Rows.Count == 0);
        receipt.Close();

        var held = await s.Client.HttpClient.RouteCollectionAsync(s.CompanyId, made!.Id);
        Assert.Equal(("HandedOver", "Office Meena", 500m), (held!.Status, held.HandedOverTo, held.HandedOverAmount));
    }

    /// <summary>
    /// Builds one Tally voucher message dated the trial day. The debit entry is marked deemed
    /// positive with a negative amount, and the credit entry the opposite with a positive amount.
    /// Each voucher's GUID is derived from its number.
    /// </summary>
    private static string TallyVoucher(string type, string number, string debit, string credit, decimal amount) => $"""
        <TALLYMESSAGE><VOUCHER VCHTYPE="{type}"><DATE>{TrialDay:yyyyMMdd}</DATE><GUID>screen-{number}</GUID><VOUCHERTYPENAME>{type}</VOUCHERTYPENAME><VOUCHERNUMBER>{number}</VOUCHERNUMBER>
          <ALLLEDGERENTRIES.LIST><LEDGERNAME>{debit}</LEDGERNAME><ISDEEMEDPOSITIVE>Yes</ISDEEMEDPOSITIVE><AMOUNT>-{amount}</AMOUNT></ALLLEDGERENTRIES.LIST>
          <ALLLEDGERENTRIES.LIST><LEDGERNAME>{credit}</LEDGERNAME><ISDEEMEDPOSITIVE>No</ISDEEMEDPOSITIVE><AMOUNT>{amount}</AMOUNT></ALLLEDGERENTRIES.LIST></VOUCHER></TALLYMESSAGE>
        """;

    /// <summary>
    /// Wraps Tally messages in an Import Data request envelope, used both for the import files and
    /// to seed the Tally server.
    /// </summary>
    private static string TallyEnvelope(string messages) => $"""
        <ENVELOPE><HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER><BODY><IMPORTDATA><REQUESTDATA>
        {messages}
        </REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>
        """;

    /// <summary>
    /// Asks for a large page so ledgers made by other tests on the shared company do not push the
    /// new ones off the first page.
    /// </summary>
    private static async Task<IEnumerable<string>> LedgerNames(Session s) =>
        (await s.Client.Ledgers.GetAllAsync(s.CompanyId, pageSize: 1000)).Items.Select(l => l.Name);

    [AvaloniaFact]
    public async Task Tally_masters_and_vouchers_are_imported_from_xml_files_named_on_the_screen()
    {
        var s = await SignedIn();
        // A fresh temp folder per run holds the two XML files whose paths are typed into the
        // screen.
        var folder = Directory.CreateTempSubdirectory("tally-files-").FullName;
        var (masters, vouchers) = (Path.Combine(folder, "masters.xml"), Path.Combine(folder, "daybook.xml"));
        // The masters file holds two ledgers, one under Sundry Debtors and one under Sales
        // Accounts, which the voucher file refers to.
        await File.WriteAllTextAsync(masters, TallyEnvelope("""
            <TALLYMESSAGE><LEDGER NAME="Screen Tally Customer"><PARENT>Sundry Debtors</PARENT></LEDGER></TALLYMESSAGE>
            <TALLYMESSAGE><LEDGER NAME="Screen Tally Sales"><PARENT>Sales Accounts</PARENT></LEDGER></TALLYMESSAGE>
            """));
        await File.WriteAllTextAsync(vouchers, TallyEnvelope(
            TallyVoucher("Sales", "ST-1", "Screen Tally Customer", "Screen Tally Sales", 1500m)
            + TallyVoucher("Sales", "ST-2", "Screen Tally Customer", "Screen Tally Sales", 250m)));
        var vm = new TallyImportViewModel(s.Client, s.Settings);
        var window = Draw(new TallyImportView(), vm);
        await vm.InitializeAsync();

        // Pressed first with the box empty, to check the screen reports the missing path or XML
        // instead of importing.
        await Click(ButtonOf(window, "Import masters"));
        Assert.Equal("Masters import failed: Please provide a valid file path or XML content.", vm.StatusMessage);
        BoxOf(window, "Masters XML: file path or the XML itself").Text = masters;
        await Click(ButtonOf(window, "Import masters"));
        // Both ledgers in the masters file are created.
        Assert.Equal(2, vm.MastersLedgersCreated);
        BoxOf(window, "Vouchers XML: file path or the XML itself").Text = vouchers;
        await Click(ButtonOf(window, "Analyse vouchers"));
        // Analysis counts the two vouchers before anything is imported.
        Assert.Equal(2, vm.AnalysisTotalVouchers);
        await Click(ButtonOf(window, "Import vouchers"));

        // Both vouchers are new, so none counts as previously imported.
        Assert.Equal("Vouchers imported: 2 created, 0 previously imported.", vm.StatusMessage);
        Assert.Subset((await LedgerNames(s)).ToHashSet(), new HashSet<string> { "Screen Tally Customer", "Screen Tally Sales" });
        var held = (await s.Client.Vouchers.GetVouchersAsync(s.CompanyId, TrialDay, TrialDay, pageSize: 500)).Items;
        // Each voucher number is looked up on its own so the amounts are matched to ST-1 and ST-2
        // whatever order the server returns.
        Assert.Equal([1500m, 250m], new[] { "ST-1", "ST-2" }.Select(n => held.Single(v => v.VoucherNumber == n).Amount));
    }

    [AvaloniaFact]
    public async Task A_tally_sync_runs_against_the_tally_url_typed_on_the_screen()
    {
        var s = await SignedIn();
        // Starts a local TallyServer process for company "Screen Books", disposed when the test
        // ends.
        await using var tally = await StandIn.StartAsync("TallyServer", "--company", "Screen Books");
        // Seeds the server with a group and a ledger under it, which the sync should bring in as
        // two masters.
        using (var http = new HttpClient())
            await http.PostAsync(tally.Url, new StringContent(TallyEnvelope("""
                <TALLYMESSAGE><GROUP NAME="Screen Sync Dealers"><PARENT>Sundry Debtors</PARENT></GROUP></TALLYMESSAGE>
                <TALLYMESSAGE><LEDGER NAME="Screen Sync Dealer"><PARENT>Screen Sync Dealers</PARENT></LEDGER></TALLYMESSAGE>
                """)));
        var vm = new TallyImportViewModel(s.Client, s.Settings);
        var window = Draw(new TallyImportView(), vm);
        await vm.InitializeAsync();

        // Selecting the Sync tab makes its controls effectively visible, which the lookups below
        // need.
        All<TabItem>(window).Single(t => "Sync".Equals(t.Header)).IsSelected = true;
        BoxOf(window, "Tally URL (e.g. http://localhost:9000)").Text = tally.Url;
        BoxOf(window, "Tally company").Text = "Screen Books";
        await Click(ButtonOf(window, "Test connection"));
        Assert.StartsWith("Connected: Screen Books", vm.ConnectionStatusText);
        // Settings are saved before syncing; the test later checks the stored URL.
        await Click(ButtonOf(window, "Save settings"));
        await Click(ButtonOf(window, "Sync now"));

        // The two masters are the seeded group and ledger.
        Assert.Equal("Sync Complete: 2 masters, 0 vouchers created.", vm.StatusMessage);
        Assert.Equal(tally.Url, (await s.Client.TallySync.GetConfigurationAsync(s.CompanyId)).TallyServerUrl);
        Assert.Contains("Screen Sync Dealer", await LedgerNames(s));
    }
}
