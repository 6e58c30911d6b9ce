/*
 * Drives the POS billing screen through its own controls in a headless window. Helpers open the
 * counter with its printer, press keys in the scan and cash boxes, click only visible, enabled
 * buttons bound to a command, and read back what the printer wrote to the file named in an
 * environment variable. Bills saved straight through the client on the trial day feed the
 * last-bill, reprint and bill-list tests. Tests that complete a bill today branch on
 * TrialTakesToday: on a refused day they check the refusal message and that no bill was saved.
 */
using System.Text;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Pos;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Host;
using BranoRel.Shared.Constants;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.Tests;

/// <summary>
/// The POS billing screen drawn with its view model on the signed-in company, each job done through
/// its controls. The counter dates its bills today, which the trial takes on the 1st and 2nd only;
/// on other days a bill the screen completes is refused, and the screen says so.
/// </summary>
public partial class ScreenJobTests
{
    /// <summary>
    /// Bundles the session, view model, view and window of one open counter so the helpers can
    /// reach any of them.
    /// </summary>
    private sealed record PosCounter(Session S, PosBillingViewModel Vm, PosBillingView View, Window Window);

    /// <summary>The counter screen drawn and loaded, printing to the raw-printer stand-in's file when one is given.</summary>
    private async Task<PosCounter> OpenPosAsync(Session? session = null, PosBillingViewModel? built = null)
    {
        // A given session is reused; otherwise a new company is signed in.
        var s = session ?? await SignedIn();
        var raw = new WindowsRawPrinter();
        // The same raw printer goes to the view model and to its voucher printer, so receipts and
        // reprints reach one output; a view model passed in is used as it was built.
        var vm = built ?? new PosBillingViewModel(s.Client, s.Settings, new HeldBillsManager(), raw,
            new VoucherPrinter(s.Client, s.Settings, raw, new PrintPreviewService()));
        var view = new PosBillingView { DataContext = vm };
        var w = new Window { Width = 1366, Height = 900, Content = view };
        w.Show();
        await vm.InitializeAsync();
        // Runs the pending UI jobs after loading so bound controls show the loaded state before
        // tests query them.
        Dispatcher.UIThread.RunJobs();
        return new PosCounter(s, vm, view, w);
    }

    /// <summary>The shown, enabled button that gives this command.</summary>
    private static Button PosButton(Window w, ICommand command) =>
        w.GetVisualDescendants().OfType<Button>().First(b => ReferenceEquals(b.Command, command) && b.IsEffectivelyVisible && b.IsEffectivelyEnabled);

    /// <summary>
    /// Clicks by executing the command of the first shown, enabled button that carries it, with
    /// that button's parameter. It fails if no such button exists. It then runs the UI jobs so the
    /// result is drawn.
    /// </summary>
    private static void PosClick(Window w, ICommand command)
    {
        var button = PosButton(w, command);
        button.Command!.Execute(button.CommandParameter);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// FindControl looks the name up in the view; IsType fails the test if the control is missing
    /// or of another type.
    /// </summary>
    private static T PosControl<T>(PosCounter pos, string name) where T : Control => Assert.IsType<T>(pos.View.FindControl<T>(name));

    /// <summary>Types an item's name into the scan box and presses Enter.</summary>
    private static async Task PosScanAsync(PosCounter pos, string name)
    {
        var scan = PosControl<TextBox>(pos, "ScanBox");
        // Focus goes to the scan box so the Enter press below lands there.
        scan.Focus();
        scan.Text = name;
        // Runs the jobs so the typed text reaches the binding before Enter is pressed.
        Dispatcher.UIThread.RunJobs();
        pos.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        // Waits until a cart line with this exact name appears.
        await Until(() => pos.Vm.CartItems.Any(c => c.ItemName == name));
    }

    /// <summary>Presses Enter in the tender's cash-given box (Enter completes the bill) and waits for the outcome.</summary>
    private static async Task PosCompleteAsync(PosCounter pos)
    {
        // Focus goes to the text box inside the numeric box when one is found, else to the box
        // itself, so Enter reaches the tender's key handling.
        var cash = PosControl<NumericUpDown>(pos, "CashGivenBox");
        (cash.FindDescendantOfType<TextBox>() ?? (Control)cash).Focus();
        pos.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        // Waits until loading ends and either the cart is empty, a completed bill, or a tender
        // error shows, a refused one.
        await Until(() => !pos.Vm.IsLoading && (pos.Vm.CartItems.Count == 0 || !string.IsNullOrEmpty(pos.Vm.TenderError)));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A counter bill dated the 1st, saved as the counter saves one (cash for the whole amount).</summary>
    private static async Task<VoucherDto> PosBillOnTheFirstAsync(Session s, Guid typeId, params (Guid Item, decimal Qty, decimal Rate)[] lines)
    {
        // Cash and Sales Account are found by name among the company's ledgers.
        var ledgers = (await s.Client.Ledgers.GetAllAsync(s.CompanyId)).Items;
        // Each line adds quantity × rate; (lamp, 2, 900) gives 1800, which is debited to Cash and
        // credited to Sales Account.
        var total = lines.Sum(l => l.Qty * l.Rate);
        return await s.Client.Vouchers.CreateAsync(s.CompanyId, new CreateVoucherCommand(s.CompanyId, typeId, TrialDay, null, null, null, Guid.NewGuid(),
            [new(ledgers.First(l => l.Name == "Cash").Id, BalanceType.Debit, total, null), new(ledgers.First(l => l.Name == "Sales Account").Id, BalanceType.Credit, total, null)],
            lines.Select(l => new VoucherItemLineInput(l.Item, l.Qty, l.Rate, l.Qty * l.Rate, null, false)).ToList()));
    }

    /// <summary>
    /// Asks for page 1 of up to 500, but only TotalCount is read, so the count is not limited by
    /// the page.
    /// </summary>
    private static async Task<int> PosBillCountAsync(Session s, Guid typeId) =>
        (await s.Client.Vouchers.GetVouchersAsync(s.CompanyId, null, null, typeId, 1, 500)).TotalCount;

    /// <summary>Points the raw-printer stand-in at a fresh file for the length of a job.</summary>
    private static string PosPrinterFile()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("elratro-printer-").FullName, "printer.bin");
        // Points the printer's output at this file; the tests that call this clear the variable
        // again in finally.
        Environment.SetEnvironmentVariable("ELRATRO_PRINTER_OUTPUT", file);
        return file;
    }

    /// <summary>
    /// Latin1 maps each byte to one character, so raw printer bytes read back without decoding
    /// errors and a voucher number can be searched in them; a missing file reads as empty.
    /// </summary>
    private static string PosPrinted(string file) => File.Exists(file) ? Encoding.Latin1.GetString(File.ReadAllBytes(file)) : string.Empty;

    [AvaloniaFact]
    public async Task Pos_a_two_item_bill_paid_in_cash_and_upi_is_saved_and_its_receipt_printed()
    {
        var printer = PosPrinterFile();
        try
        {
            var s = await SignedIn();
            await Item(s, "Pos Tea Kettle", 500);
            await Item(s, "Pos Tea Cup", 100);
            await Ledger(s, "UPI Collections", "Bank Accounts");
            var pos = await OpenPosAsync();
            var type = pos.Vm.SelectedVoucherType.Id;
            // The count before billing lets a refused day prove that nothing was saved.
            var before = await PosBillCountAsync(s, type);

            await PosScanAsync(pos, "Pos Tea Kettle");
            await PosScanAsync(pos, "Pos Tea Cup");
            // Ctrl+Enter in the scan box checks out.
            pos.Window.KeyPress(Key.Enter, RawInputModifiers.Control, PhysicalKey.Enter, null);
            await Until(() => pos.Vm.IsTenderDialogOpen);
            // Net payable is read once the dialog is open; 300 by UPI plus net − 300 in cash
            // covers it exactly.
            var net = pos.Vm.NetPayable;
            PosControl<NumericUpDown>(pos, "TenderUpiBox").Value = 300;
            PosControl<NumericUpDown>(pos, "CashGivenBox").Value = net - 300;
            await PosCompleteAsync(pos);

            if (!TrialTakesToday)
            {
                // Today's bill is refused by the trial: the payment box says so and nothing is saved.
                Assert.Contains(TrialRefusal, PosControl<TextBlock>(pos, "TenderErrorText").Text);
                Assert.Equal(before, await PosBillCountAsync(s, type));
                // A refused bill prints nothing, so the printer file is still absent or empty.
                Assert.Equal("", PosPrinted(printer));
                return;
            }
            Assert.Empty(pos.Vm.CartItems);
            var latest = Assert.IsType<VoucherListItemDto>(await s.Client.Vouchers.GetLatestAsync(s.CompanyId, type));
            var bill = await s.Client.Vouchers.GetByIdAsync(s.CompanyId, latest.Id);
            // Order() sorts the names, so the check does not depend on the order of the saved
            // lines.
            Assert.Equal(["Pos Tea Cup", "Pos Tea Kettle"], bill.ItemLines.Select(l => l.StockItemName).Order());
            Assert.Contains(bill.Lines, l => l.LedgerName == "UPI Collections" && l.Side == BalanceType.Debit && l.Amount == 300);
            // Cash carries the rest, net − 300, as its own debit line.
            Assert.Contains(bill.Lines, l => l.LedgerName == "Cash" && l.Side == BalanceType.Debit && l.Amount == net - 300);
            // Printing may finish after the save, so the test waits until the file holds the bill
            // number.
            await Until(() => PosPrinted(printer).Contains(bill.VoucherNumber));
        }
        finally { Environment.SetEnvironmentVariable("ELRATRO_PRINTER_OUTPUT", null); }
    }

    [AvaloniaFact]
    public async Task Pos_a_bill_is_held_and_recalled_from_the_held_list()
    {
        var s = await SignedIn();
        await Item(s, "Pos Held Lamp", 750);
        var pos = await OpenPosAsync();
        await PosScanAsync(pos, "Pos Held Lamp");
        // The customer name box is found by its watermark, since it is looked up without a name.
        pos.Window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Watermark == "Customer name").Text = "Held Ravi";

        // Holding the bill empties the cart.
        PosClick(pos.Window, pos.Vm.HoldCurrentBillCommand);
        Assert.Empty(pos.Vm.CartItems);
        PosClick(pos.Window, pos.Vm.ShowHeldBillsCommand);
        Assert.True(pos.Vm.IsHeldOpen);
        // Only a visible Recall button counts, since the held list is drawn only while it is open.
        var recall = pos.Window.GetVisualDescendants().OfType<Button>().Single(b => b.Content is "Recall" && b.IsEffectivelyVisible);
        recall.Command!.Execute(recall.CommandParameter);
        Dispatcher.UIThread.RunJobs();

        Assert.False(pos.Vm.IsHeldOpen);
        var line = Assert.Single(pos.Vm.CartItems);
        // The recalled line keeps its quantity and rate, the customer name comes back, and the
        // held list is emptied.
        Assert.Equal(("Pos Held Lamp", 1m, 750m), (line.ItemName, line.Quantity, line.Rate));
        Assert.Equal("Held Ravi", pos.Vm.CustomerName);
        Assert.Empty(pos.Vm.HeldList);
    }

    [AvaloniaFact]
    public async Task Pos_a_row_in_its_other_unit_is_held_recalled_and_saved_in_its_main_unit()
    {
        var s = await SignedIn();
        var units = await s.Client.Inventory.GetUnitsAsync(s.CompanyId);
        // Box is the item's main unit and Pcs its alternate unit, 12 to a Box.
        await s.Client.Inventory.CreateStockItemAsync(s.CompanyId, new CreateStockItemCommand(s.CompanyId, "Pos Ceramic Mug", units.Single(u => u.Symbol == "Box").Id,
            600, 420, 20, 420, "6912", 12m, AlternateUnitId: units.Single(u => u.Symbol == "Pcs").Id, AlternateUnitConversionFactor: 12));
        var rules = new CompanySettingsViewModel(s.Client, s.Settings);
        await rules.LoadAsync();
        // The rule is switched on for this test and switched off again in finally, whatever the
        // outcome.
        rules.RestrictSaleBelowDpPrice = true;
        await rules.SaveAsync();
        try
        {
            var pos = await OpenPosAsync();
            var type = pos.Vm.SelectedVoucherType.Id;
            await PosScanAsync(pos, "Pos Ceramic Mug");
            var grid = PosControl<DataGrid>(pos, "CartGrid");
            await Click(grid.GetVisualDescendants().OfType<Button>().Single(b => b.Content is "Box"));   // the unit button: to Pcs
            // Seventeen presses of + from the first 1 make 18 Pcs.
            for (var i = 1; i < 18; i++) await Click(grid.GetVisualDescendants().OfType<Button>().Single(b => b.Content is "+"));
            // The rate is typed through the grid's own edit: choose the column, begin the edit,
            // run the jobs so the editor text box exists, type, then commit.
            grid.CurrentColumn = grid.Columns.Single(c => c.Header is "Rate");
            grid.BeginEdit();
            Dispatcher.UIThread.RunJobs();
            grid.GetVisualDescendants().OfType<TextBox>().Single(t => t.IsEffectivelyVisible).Text = "50";
            grid.CommitEdit();

            PosClick(pos.Window, pos.Vm.HoldCurrentBillCommand);
            PosClick(pos.Window, pos.Vm.ShowHeldBillsCommand);
            await Click(pos.Window.GetVisualDescendants().OfType<Button>().Single(b => b.Content is "Recall" && b.IsEffectivelyVisible));
            // Finds the unit button bound to the single line's ToggleUnitCommand; after the recall
            // it must still show Pcs and be enabled.
            var unit = grid.GetVisualDescendants().OfType<Button>().Single(b => b.Command == Assert.Single(pos.Vm.CartItems).ToggleUnitCommand);
            Assert.Equal((18m, 50m, "Pcs", true), (pos.Vm.CartItems[0].Quantity, pos.Vm.CartItems[0].Rate, unit.Content, unit.IsEffectivelyEnabled));

            // ₹50 a Pc is ₹600 a Box, above the Box's cost of ₹420: the rule lets it through.
            PosClick(pos.Window, pos.Vm.OpenTenderCommand);
            await Until(() => pos.Vm.IsTenderDialogOpen);
            await PosCompleteAsync(pos);
            if (!TrialTakesToday)
            {
                Assert.Contains(TrialRefusal, PosControl<TextBlock>(pos, "TenderErrorText").Text);
                return;
            }
            var bill = await s.Client.Vouchers.GetByIdAsync(s.CompanyId, Assert.IsType<VoucherListItemDto>(await s.Client.Vouchers.GetLatestAsync(s.CompanyId, type)).Id);
            var mug = Assert.Single(bill.ItemLines);
            // 18 Pcs ÷ 12 = 1.5 Boxes, at 50 × 12 = 600 a Box, so 1.5 × 600 = 900; the narration
            // keeps the quantity as sold, 18 Pcs.
            Assert.Equal((1.5m, 600m, 900m, "18 Pcs"), (mug.Quantity, mug.Rate, mug.Amount, mug.Narration));
            // The 1.5 Boxes sold are taken from stock, leaving 18.5.
            Assert.Equal(18.5m, (await s.Client.Inventory.GetStockItemsAsync(s.CompanyId)).Single(i => i.Name == "Pos Ceramic Mug").CurrentStockQty);
            await PosScanAsync(pos, "Pos Ceramic Mug");
            // A fresh scan starts in Box at 600 again, so the switch to Pcs stayed with the line
            // that was sold.
            Assert.Equal((600m, "Box"), (pos.Vm.CartItems[0].Rate, pos.Vm.CartItems[0].ActiveUnit));
        }
        finally
        {
            // Turns the rule back off even when an assert above failed.
            rules.RestrictSaleBelowDpPrice = false;
            await rules.SaveAsync();
        }
    }

    [AvaloniaFact]
    public async Task Pos_the_last_bill_is_viewed_and_reprinted()
    {
        var printer = PosPrinterFile();
        try
        {
            var s = await SignedIn();
            var lamp = await Item(s, "Pos Desk Lamp", 900);
            var types = await s.Client.VoucherTypes.GetAllAsync(s.CompanyId);
            // Saved straight through the client on the trial day, so the last bill exists whatever
            // day the test runs.
            var bill = await PosBillOnTheFirstAsync(s, types.First(t => t.Category == VoucherCategory.Sales).Id, (lamp, 2, 900));
            var pos = await OpenPosAsync();

            PosClick(pos.Window, pos.Vm.ShowLastBillCommand);
            await Until(() => pos.Vm.IsBillViewOpen && !pos.Vm.IsBillViewLoading);
            Dispatcher.UIThread.RunJobs();
            var lines = PosControl<ItemsControl>(pos, "BillViewLinesList");
            var shown = lines.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            Assert.Contains("Pos Desk Lamp", shown);
            // Two lamps at 900 are shown as 1,800.00.
            Assert.Contains("1,800.00", shown);
            Assert.Contains(bill.VoucherNumber, pos.Vm.BillViewNumber);

            PosClick(pos.Window, pos.Vm.PrintViewedBillCommand);
            await Until(() => pos.Vm.BillViewHasMessage);
            // The message is passed as the assert's user message, so a failure shows it.
            Assert.False(pos.Vm.BillViewMessageIsError, pos.Vm.BillViewMessage);
            await Until(() => PosPrinted(printer).Contains(bill.VoucherNumber));
            // The length after the first print lets the reprint be checked in the added bytes
            // alone.
            var once = PosPrinted(printer).Length;
            PosClick(pos.Window, pos.Vm.CloseBillViewCommand);
            Assert.False(pos.Vm.IsBillViewOpen);

            PosClick(pos.Window, pos.Vm.ReprintLastCommand);
            await Until(() => PosPrinted(printer).Length > once);
            // The slice from once holds only what the reprint wrote.
            Assert.Contains(bill.VoucherNumber, PosPrinted(printer)[once..]);
            Assert.False(pos.Vm.IsError, pos.Vm.StatusMessage);
        }
        finally { Environment.SetEnvironmentVariable("ELRATRO_PRINTER_OUTPUT", null); }
    }

    [AvaloniaFact]
    public async Task Pos_the_bill_list_lists_the_bills_of_the_day()
    {
        var s = await SignedIn();
        var fan = await Item(s, "Pos Table Fan", 1500);
        var pos = await OpenPosAsync();
        var type = pos.Vm.SelectedVoucherType.Id;
        // Two bills of the same item on the trial day: 1 × 1500 and 2 × 1500 = 3000.
        var first = await PosBillOnTheFirstAsync(s, type, (fan, 1, 1500));
        var second = await PosBillOnTheFirstAsync(s, type, (fan, 2, 1500));

        PosClick(pos.Window, pos.Vm.OpenBillListCommand);
        await Until(() => pos.Vm.IsBillListOpen && !pos.Vm.BillList.IsLoading);
        var panel = pos.Window.GetVisualDescendants().OfType<BillListPanel>().Single();
        Assert.True(panel.IsEffectivelyVisible);
        // Every date picker in the panel is set to the trial day, so the reload covers the day the
        // bills were saved.
        foreach (var picker in panel.GetVisualDescendants().OfType<CalendarDatePicker>())
            picker.SelectedDate = TrialDay.ToDateTime(TimeOnly.MinValue);
        PosClick(pos.Window, pos.Vm.BillList.LoadCommand);
        // Waits until the reload has finished with at least the two bills.
        await Until(() => !pos.Vm.BillList.IsLoading && pos.Vm.BillList.Rows.Count >= 2);
        Dispatcher.UIThread.RunJobs();

        var shown = panel.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(first.VoucherNumber, shown);
        Assert.Contains(second.VoucherNumber, shown);
        // ₹3,000.00 is the second bill's total, 2 × 1500.
        Assert.Contains("₹3,000.00", shown);
    }

    [AvaloniaFact]
    public async Task Pos_a_counter_setting_is_saved_and_read_back()
    {
        var pos = await OpenPosAsync();
        PosClick(pos.Window, pos.Vm.ToggleSettingsCommand);
        Assert.True(pos.Vm.IsSettingsOpen);
        var counter = PosControl<TextBox>(pos, "CounterNumberBox");
        Assert.True(counter.IsEffectivelyVisible);
        counter.Text = "07";
        pos.Window.GetVisualDescendants().OfType<CheckBox>().Single(c => c.Content is "Barcode").IsChecked = true;
        var first = pos.Vm.ColumnOrder[0];
        // The first ▼ moves the first column down one place, so the column that led the order is
        // now second.
        ClickAt(pos.Window, PosControl<ItemsControl>(pos, "ColumnOrderList").GetVisualDescendants().OfType<Button>().First(b => b.Content is "▼"));
        Assert.Equal(first, pos.Vm.ColumnOrder[1]);
        PosClick(pos.Window, pos.Vm.ToggleSettingsCommand);
        // Closing and reopening shows the settings were stored, not just kept in the view model.
        pos.Window.Close();

        var again = await OpenPosAsync();
        // The shift line names the counter once the reopened counter has loaded its settings.
        await Until(() => again.Vm.ActiveShiftInfo.Contains("counter 07"));
        PosClick(again.Window, again.Vm.ToggleSettingsCommand);
        Assert.Equal("07", PosControl<TextBox>(again, "CounterNumberBox").Text);
        Assert.True(again.Window.GetVisualDescendants().OfType<CheckBox>().Single(c => c.Content is "Barcode").IsChecked);
        // Ticking Barcode makes the grid's Barcode column visible.
        Assert.True(PosControl<DataGrid>(again, "CartGrid").Columns.Single(c => c.Header is "Barcode").IsVisible);
        Assert.Equal("No shift open on counter 07", again.Vm.ActiveShiftInfo);
    }

    [AvaloniaFact]
    public async Task Pos_a_tender_short_of_the_total_is_refused_with_its_message()
    {
        var s = await SignedIn();
        await Item(s, "Pos Short Iron", 1200);
        var pos = await OpenPosAsync();
        var type = pos.Vm.SelectedVoucherType.Id;
        var before = await PosBillCountAsync(s, type);
        await PosScanAsync(pos, "Pos Short Iron");
        PosClick(pos.Window, pos.Vm.OpenTenderCommand);
        await Until(() => pos.Vm.IsTenderDialogOpen);

        // 500 is less than the 1200 item's payable, so completing must fail.
        PosControl<NumericUpDown>(pos, "CashGivenBox").Value = 500;
        await PosCompleteAsync(pos);

        var message = PosControl<TextBlock>(pos, "TenderErrorText");
        Assert.True(message.IsEffectivelyVisible);
        // Both amounts are shown with two decimals; the cart keeps its line and the bill count is
        // unchanged.
        Assert.Equal($"Cash given ₹500.00 is less than the cash due ₹{pos.Vm.NetPayable:N2}.", message.Text);
        Assert.Single(pos.Vm.CartItems);
        Assert.Equal(before, await PosBillCountAsync(s, type));
    }

    [AvaloniaFact]
    public async Task Pos_a_new_customer_is_created_and_billed_on_credit()
    {
        // The customer form opens on the app's own services, so the counter runs there too: the app's
        // server on a database of this test's own, the owner signed in and one company open.
        T Get<T>() where T : notnull => App.Services!.GetRequiredService<T>();
        // The app's own main window and windows are reached through the classic desktop lifetime.
        var desktop = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        // Waits for the app's sign-in screen to be ready before its server is stopped underneath
        // it.
        await ((MainWindowViewModel)desktop.MainWindow!.DataContext!).Login.WaitUntilReady!();
        var host = (EmbeddedHostManager)Get<IEmbeddedHostManager>();
        // The app's host is stopped and started again on a new database, so this test's company is
        // its own; finally stops it and drops that database.
        await host.StopAsync();
        var database = TestAppBuilder.UniqueDatabase();
        Environment.SetEnvironmentVariable("ELRATRO_PG_CONNECTION", TestAppBuilder.BaseConnection);
        await host.StartAsync(0, database);
        try
        {
            // Signed in on the app's client and settings, with view models of this test's own, so the
            // main window is not told of it.
            var settings = (LocalSettingsStore)Get<ISettingsStore>();
            var client = Get<IElraTroClient>();
            // Signs in with the first default password and changes it, as the login tests do,
            // before a company can be made.
            var login = new LoginViewModel(client, settings) { Email = "owner", Password = DefaultCredentials.KnownDefaults[0] };
            await login.LoginAsync();
            login.NewPassword = login.ConfirmNewPassword = "PosCredit2026";
            await login.ChangeDefaultPasswordAsync();
            var wizard = new OnboardingWizardViewModel(client, settings) { CompanyName = "Credit Counter Traders", IsGstRegistered = true, Gstin = "29ABCDE1234F1Z5" };
            wizard.State = wizard.States.First(x => x.Contains("Karnataka"));
            await wizard.FinishAsync();
            var company = (await client.Companies.GetAllAsync()).Single(c => c.Name == "Credit Counter Traders");
            // Stores the new company as the active one in the app's settings store.
            settings.Set("ActiveCompanyId", company.Id);
            var s = new Session(client, settings, company.Id);
            await Item(s, "Pos Credit Mixer", 2400);
            // The counter's view model comes from the app's services, the same ones the customer
            // form opens on.
            var pos = await OpenPosAsync(s, Get<PosBillingViewModel>());
            var type = pos.Vm.SelectedVoucherType.Id;
            await PosScanAsync(pos, "Pos Credit Mixer");

            pos.Window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Watermark == "Customer name").Text = "Credit Meena";
            pos.Window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Watermark == "Phone").Text = "9845012345";
            var create = PosControl<ElraTro.Desktop.App.Controls.SearchComboBox>(pos, "PartyBox")
                .GetVisualDescendants().OfType<Button>().Single(b => b.Content is "+");
            // Raises Click on the + button, so its click handler runs as a real click would.
            create.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await Until(() => desktop.Windows.Any(w => w.Title == "New customer" && w.IsVisible));
            var form = desktop.Windows.Single(w => w.Title == "New customer").GetVisualDescendants().OfType<LedgerFormView>().Single();
            // The form's first text box is filled with the name typed at the counter.
            Assert.Equal("Credit Meena", form.GetVisualDescendants().OfType<TextBox>().First().Text);
            // The ledger form's save (its markup is another screen's).
            await ((LedgersViewModel)form.DataContext!).SaveLedgerCommand.ExecuteAsync(null);
            // Saving the ledger sets the counter's party once the save completes.
            await Until(() => pos.Vm.HasParty);
            var party = (await s.Client.Ledgers.GetAllAsync(s.CompanyId)).Items.Single(l => l.Name == "Credit Meena");
            Assert.Equal(("Sundry Debtors", party.Id), (party.AccountGroupName, pos.Vm.PartyLedger.Id));

            PosClick(pos.Window, pos.Vm.OpenTenderCommand);
            await Until(() => pos.Vm.IsTenderDialogOpen);
            // Balance on credit puts the whole net payable on credit.
            PosClick(pos.Window, pos.Vm.BalanceOnCreditCommand);
            Assert.Equal(pos.Vm.NetPayable, pos.Vm.TenderCredit);
            await PosCompleteAsync(pos);

            if (!TrialTakesToday)
            {
                Assert.Contains(TrialRefusal, PosControl<TextBlock>(pos, "TenderErrorText").Text);
                Assert.Equal(0, await PosBillCountAsync(s, type));
                return;
            }
            var bill = await s.Client.Vouchers.GetByIdAsync(s.CompanyId, Assert.IsType<VoucherListItemDto>(await s.Client.Vouchers.GetLatestAsync(s.CompanyId, type)).Id);
            Assert.Equal(party.Id, bill.PartyLedgerId);
            // The new customer's ledger is debited with the bill's whole debit total.
            Assert.Contains(bill.Lines, l => l.LedgerId == party.Id && l.Side == BalanceType.Debit && l.Amount == bill.DebitTotal);
        }
        finally
        {
            // Runs even on a refused day's early return, so the server is stopped and its database
            // dropped.
            await host.StopAsync();
            await TestAppBuilder.DropDatabaseAsync(database);
            // The app's client now reaches no server: print profiles load through the tests' own clients again.
            ElraTro.Desktop.App.Infrastructure.CompanyPrintProfiles.Client = null;
        }
    }
}
