/*
 * Drives the voucher entry screen through its real controls, one test per voucher kind or screen
 * feature. Each test opens the view in a headless window through VoucherEntryDriver, which picks
 * entries in search pickers, types into watermarked boxes and presses buttons by caption. After
 * each action it runs the UI dispatcher, so bindings and commands finish before the next step.
 * SaveAsync presses save, requires no error and a saved id, and reads the voucher back through the
 * client, which is what the assertions check.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.App.Views;

namespace ElraTro.Desktop.App.Tests;

/// <summary>
/// Each voucher kind of the voucher entry screen entered and saved through the screen's controls: the
/// view drawn in a headless window with its view model, opened on a kind as the Transactions menu
/// opens it, dated the 1st; what the server then holds is read back through the client.
/// </summary>
public partial class ScreenJobTests
{
    [AvaloniaFact]
    public async Task A_sales_invoice_to_a_picked_party_keeps_one_item_in_its_other_unit_and_one_discounted()
    {
        var s = await SignedIn();
        var customer = await Ledger(s, "Screen Customer", "Sundry Debtors");
        var units = await s.Client.Inventory.GetUnitsAsync(s.CompanyId);
        // The company's first two units play the base and alternate units, with 12 of the second
        // to one of the first.
        var (box, piece) = (units.ElementAt(0), units.ElementAt(1));
        // The item rates at 600 in its base unit and starts with a stock of 50. The stock
        // assertions below go from 50: 50 − 1.5 = 48.5.
        await s.Client.Inventory.CreateStockItemAsync(s.CompanyId, new CreateStockItemCommand(s.CompanyId, "Screen Tiles", box.Id, 600, 420, 50, 420,
            "6907", 18m, AlternateUnitId: piece.Id, AlternateUnitConversionFactor: 12));
        await Item(s, "Screen Grout", 250);
        var e = await VoucherEntryDriver.OpenAsync(s, VoucherCategory.Sales, "Screen Grout");

        await e.Click("Party ▾");
        e.Pick("Select party", "Screen Customer");
        e.Pick("Select item", "Screen Tiles");
        // Pressing the row's unit button, captioned with the base unit's symbol, switches the line
        // to the alternate unit, so the quantity typed next is in pieces.
        await e.Click(e.Row(0), box.Symbol);                                   // the unit button: to the other unit
        e.Type(e.Box("Qty", e.Row(0)), "18");
        await e.Click("Add item line");
        e.Pick("Select item", "Screen Grout", 1);
        e.Type(e.Box("Qty", e.Row(1)), "2");
        e.Type(e.Box("%", e.Row(1)), "10");
        var bill = await e.SaveAsync();

        Assert.Equal(customer.Id, bill.PartyLedgerId);
        var tiles = bill.ItemLines.Single(l => l.StockItemName == "Screen Tiles");
        // 18 pieces at a factor of 12 is saved as 1.5 base units at 600, so 900. The typed
        // quantity and unit stay in the narration.
        Assert.Equal((1.5m, 600m, 900m, $"18 {piece.Symbol}"), (tiles.Quantity, tiles.Rate, tiles.Amount, tiles.Narration));
        Assert.Equal(48.5m, (await s.Client.Inventory.GetStockItemsAsync(s.CompanyId)).Single(i => i.Name == "Screen Tiles").CurrentStockQty);
        // The line is 2 × 250 = 500 less 10%, which gives 450.
        Assert.Equal(450m, bill.ItemLines.Single(l => l.StockItemName == "Screen Grout").Amount);

        e.Pick("Select item", "Screen Tiles");                                 // 7 Pcs: not whole boxes
        await e.Click(e.Row(0), box.Symbol);
        e.Type(e.Box("Qty", e.Row(0)), "7");
        var odd = (await e.SaveAsync()).ItemLines.Single();
        Assert.Equal(350m, odd.Amount);
        // 7 pieces is 7/12 of a base unit, which has no exact decimal, so quantity times rate is
        // only checked within a cent, while the amount stays 7 × 600 / 12 = 350.
        Assert.InRange(odd.Quantity * odd.Rate, 349.99m, 350.01m);
        // Compared to 4 decimal places, because 7/12 does not terminate.
        Assert.Equal(48.5m - 7m / 12, (await s.Client.Inventory.GetStockItemsAsync(s.CompanyId)).Single(i => i.Name == "Screen Tiles").CurrentStockQty, 4);
    }

    [AvaloniaFact]
    public async Task A_line_in_its_other_unit_keeps_a_rate_that_does_not_divide_evenly()
    {
        var s = await SignedIn();
        var units = await s.Client.Inventory.GetUnitsAsync(s.CompanyId);
        var (box, piece) = (units.ElementAt(0), units.ElementAt(1));
        await s.Client.Inventory.CreateStockItemAsync(s.CompanyId, new CreateStockItemCommand(s.CompanyId, "Screen Bulbs", box.Id, 100, 70, 50, 70,
            "8539", 18m, AlternateUnitId: piece.Id, AlternateUnitConversionFactor: 12));
        var e = await VoucherEntryDriver.OpenAsync(s, VoucherCategory.Sales, "Screen Bulbs");

        e.Pick("Select item", "Screen Bulbs");
        // At 100 a base unit a piece costs 100/12, which repeats. 24 pieces must still save as 2
        // units at exactly 100, so 200, with no rounding from the piece rate.
        await e.Click(e.Row(0), box.Symbol);                                   // 100 a box is 8.33... a piece
        e.Type(e.Box("Qty", e.Row(0)), "24");
        var line = Assert.Single((await e.SaveAsync()).ItemLines);

        Assert.Equal((2m, 100m, 200m), (line.Quantity, line.Rate, line.Amount));
    }

    [AvaloniaFact]
    public async Task A_purchase_invoice_is_saved_from_a_picked_supplier()
    {
        var s = await SignedIn();
        var supplier = await Ledger(s, "Screen Supplier", "Sundry Creditors", side: BalanceType.Credit);
        await Item(s, "Screen Drill", 900);
        var e = await VoucherEntryDriver.OpenAsync(s, VoucherCategory.Purchase, "Screen Drill");

        await e.Click("Party ▾");
        e.Pick("Select party", "Screen Supplier");
        e.Pick("Select item", "Screen Drill");
        e.Type(e.Box("Qty", e.Row(0)), "4");
        e.Type(e.Box("Rate", e.Row(0)), "700");
        var bill = await e.SaveAsync();

        Assert.Equal((VoucherCategory.Purchase, supplier.Id), (bill.VoucherCategory, bill.PartyLedgerId));
        var line = Assert.Single(bill.ItemLines);
        Assert.Equal((4m, 700m, true), (line.Quantity, line.Rate, line.IsInward));
        Assert.Contains(bill.Lines, l => l.LedgerId == supplier.Id && l.Side == BalanceType.Credit);
    }

    [AvaloniaFact]
    public async Task A_payment_from_a_bank_settles_a_pending_bill_against_its_reference()
    {
        var s = await SignedIn();
        var bank = await Ledger(s, "Payment Bank", "Bank Accounts", 50000);
        var supplier = await Ledger(s, "Billing Supplier", "Sundry Creditors", side: BalanceType.Credit);
        var purchases = (await s.Client.Ledgers.GetAllAsync(s.CompanyId, 1, 1000)).Items.Single(l => l.Name == "Purchase Account");
        var journal = (await s.Client.VoucherTypes.GetAllAsync(s.CompanyId)).First(t => t.Category == VoucherCategory.Journal);
        await s.Client.Vouchers.CreateAsync(s.CompanyId, new CreateVoucherCommand(s.CompanyId, journal.Id, TrialDay, "Supplier bill PB-7", null, null,
            Guid.NewGuid(), [new(purchases.Id, BalanceType.Debit, 1000, null),
                new(supplier.Id, BalanceType.Credit, 1000, null, BillAllocations: [new(BillRefType.NewReference, "PB-7", 1000)])], null));
        var e = await VoucherEntryDriver.OpenAsync(s, VoucherCategory.Payment);

        e.Pick("Select cash / bank account", "Payment Bank");
        e.Pick("Select ledger", "Billing Supplier");
        e.Type(e.Box("Amount"), "600");
        // Switching the line's bill reference kind to Against Ref makes the screen list the
        // party's pending bills.
        e.Shown<ComboBox>().Single(c => c.ItemsSource == VoucherLineModel.BillRefKinds).SelectedItem = "Against Ref";
        // The bill rows appear only after the list loads, so this waits for the tick box instead
        // of looking for it at once.
        await Until(() => e.Shown<CheckBox>().Any(c => c.Name == "BillTick"));
        e.Shown<CheckBox>().Single(c => c.Name == "BillTick").IsChecked = true;
        var payment = await e.SaveAsync();

        var paid = payment.Lines.Single(l => l.LedgerId == supplier.Id);
        // The bank pays 600, so the supplier line is a debit of 600 against PB-7, and 400 of the
        // bill stays open.
        Assert.Equal((BalanceType.Debit, 600m), (paid.Side, paid.Amount));
        var settled = Assert.Single(paid.BillAllocations!);
        Assert.Equal((BillRefType.AgainstReference, "PB-7", 600m), (settled.RefType, settled.BillReference, settled.Amount));
        Assert.Contains(payment.Lines, l => l.LedgerId == bank.Id && l.Side == BalanceType.Credit && l.Amount == 600);
    }

    [AvaloniaFact]
    public async Task A_receipt_into_cash_from_a_customer_is_saved()
    {
        var s = await SignedIn();
        var customer = await Ledger(s, "Receipt Customer", "Sundry Debtors", 2000);
        var e = await VoucherEntryDriver.OpenAsync(s, VoucherCategory.Receipt);

        e.Pick("Select cash / bank account", "Cash");
        e.Pick("Select ledger", "Receipt Customer");
        e.Type(e.Box("Amount"), "750");
        var receipt = await e.SaveAsync();

        Assert.Contains(receipt.Lines, l => l.LedgerName == "Cash" && l.Side == BalanceType.Debit && l.Amount == 750);
        Assert.Contains(receipt.Lines, l => l.LedgerId == customer.Id && l.Side == BalanceType.Credit && l.Amount == 750);
    }

    [AvaloniaFact]
    public async Task A_contra_moves_cash_into_a_bank()
    {
        var s = await SignedIn();
        var bank = await Ledger(s, "Contra Bank", "Bank Accounts");
        var e = await VoucherEntryDriver.OpenAsync(s, VoucherCategory.Contra);

        e.Pick("Select cash / bank account", "Cash");
        e.Pick("Select ledger", "Contra Bank");
        e.Type(e.Box("Amount"), "1200");
        var contra = await e.SaveAsync();

        Assert.Equal(VoucherCategory.Contra, contra.VoucherCategory);
        Assert.Contains(contra.Lines, l => l.LedgerName == "Cash" && l.Side == BalanceType.Credit && l.Amount == 1200);
        Assert.Contains(contra.Lines, l => l.LedgerId == bank.Id && l.Side == BalanceType.Debit && l.Amount == 1200);
    }

    [AvaloniaFact]
    public async Task A_journal_with_two_debit_lines_and_one_credit_line_is_saved()
    {
        var s = await SignedIn();
        var rent = await Ledger(s, "Journal Rent", "Indirect Expenses");
        var power = await Ledger(s, "Journal Power", "Indirect Expenses");
        var payable = await Ledger(s, "Journal Payable", "Sundry Creditors", side: BalanceType.Credit);
        var e = await VoucherEntryDriver.OpenAsync(s, VoucherCategory.Journal);

        e.Pick("Select ledger", "Journal Rent");
        e.Type(e.Box("Amount"), "300");
        // The second default line's side picker is set to Debit by hand, so the journal has two
        // debits of 300 and 200.
        e.Shown<ComboBox>().Where(c => c.ItemsSource == VoucherSides.All).ElementAt(1).SelectedItem = BalanceType.Debit;
        e.Pick("Select ledger", "Journal Power", 1);
        e.Type(e.Box("Amount", index: 1), "200");
        // A third line is added for the credit of 500, so the debits and credits agree.
        await e.Click("Add ledger line");
        e.Pick("Select ledger", "Journal Payable", 2);
        e.Type(e.Box("Amount", index: 2), "500");
        var journal = await e.SaveAsync();

        Assert.Equal(
            new[] { (rent.Id, BalanceType.Debit, 300m), (power.Id, BalanceType.Debit, 200m), (payable.Id, BalanceType.Credit, 500m) },
            journal.Lines.Select(l => (l.LedgerId, l.Side, l.Amount)).OrderBy(l => l.Side).ThenByDescending(l => l.Amount));
    }

    [AvaloniaFact]
    public async Task A_line_left_without_a_ledger_is_named_and_nothing_is_saved()
    {
        var s = await SignedIn();
        await Ledger(s, "Unfinished Rent", "Indirect Expenses");
        var e = await VoucherEntryDriver.OpenAsync(s, VoucherCategory.Journal);

        e.Pick("Select ledger", "Unfinished Rent");
        e.Type(e.Box("Amount"), "100");
        // The second line gets an amount but never a ledger, so saving must stop on it.
        e.Type(e.Box("Amount", index: 1), "100");
        await e.Click("Save");

        // A null LastSavedId shows that nothing was saved. The error is read off the screen's text
        // blocks, not from the view model.
        Assert.Null(e.Vm.LastSavedId);
        Assert.Contains(e.Shown<TextBlock>(), t => t.Text?.Contains("Line 2: Ledger is mandatory. Please select a ledger.") == true);
    }

    [AvaloniaFact]
    public async Task A_credit_note_takes_back_an_item_from_a_picked_customer_with_its_ledger_lines()
    {
        var s = await SignedIn();
        var customer = await Ledger(s, "Credit Customer", "Sundry Debtors");
        await Item(s, "Credit Kettle", 800);
        var e = await VoucherEntryDriver.OpenAsync(s, VoucherCategory.CreditNote, "Credit Kettle");

        await e.Click("Party ▾");
        e.Pick("Select party", "Credit Customer");
        e.Pick("Select item", "Credit Kettle");
        e.Type(e.Box("Qty", e.Row(0)), "1");
        // Ledger lines are added by hand here: Sales Account debit 800 against the customer credit
        // 800, the reverse of a sale.
        await e.Click("Add ledger line");
        e.Pick("Select ledger", "Sales Account");
        e.Type(e.Box("Amount"), "800");
        await e.Click("Add ledger line");
        e.Pick("Select ledger", "Credit Customer", 1);
        e.Type(e.Box("Amount", index: 1), "800");
        var note = await e.SaveAsync();

        Assert.Equal((VoucherCategory.CreditNote, customer.Id), (note.VoucherCategory, note.PartyLedgerId));
        var line = Assert.Single(note.ItemLines);
        Assert.Equal(("Credit Kettle", 1m), (line.StockItemName, line.Quantity));
        Assert.Contains(note.Lines, l => l.LedgerName == "Sales Account" && l.Side == BalanceType.Debit && l.Amount == 800);
        Assert.Contains(note.Lines, l => l.LedgerId == customer.Id && l.Side == BalanceType.Credit && l.Amount == 800);
    }

    [AvaloniaFact]
    public async Task A_stock_journal_moves_a_source_item_out_and_a_destination_item_in()
    {
        var s = await SignedIn();
        await Item(s, "Move Bolt", 20);
        await Item(s, "Move Nut", 10);
        var e = await VoucherEntryDriver.OpenAsync(s, VoucherCategory.StockJournal, "Move Nut");

        // Source rows go out and destination rows come in. The row index follows the order in
        // which they were added.
        await e.Click("+ Source (goes out)");
        e.Pick("Select item", "Move Bolt");
        e.Type(e.Box("Qty", e.Row(0)), "5");
        await e.Click("+ Destination (comes in)");
        e.Pick("Select item", "Move Nut", 1);
        e.Type(e.Box("Qty", e.Row(1)), "10");
        var journal = await e.SaveAsync();

        Assert.Equal(VoucherCategory.StockJournal, journal.VoucherCategory);
        Assert.Equal([("Move Bolt", false), ("Move Nut", true)], journal.ItemLines.Select(l => (l.StockItemName, l.IsInward)).OrderBy(l => l.StockItemName));
        var stock = await s.Client.Inventory.GetStockItemsAsync(s.CompanyId);
        // From a stock of 50 each, Move Bolt loses 5 to 45 and Move Nut gains 10 to 60.
        Assert.Equal((45m, 60m), (stock.Single(i => i.Name == "Move Bolt").CurrentStockQty, stock.Single(i => i.Name == "Move Nut").CurrentStockQty));
    }

    [AvaloniaFact]
    public async Task A_counter_bill_is_tendered_as_cash_and_upi()
    {
        var s = await SignedIn();
        var upiBank = await Ledger(s, "Tender UPI Bank", "Bank Accounts");
        await Item(s, "Tender Lamp", 500);
        var e = await VoucherEntryDriver.OpenAsync(s, VoucherCategory.Sales, "Tender Lamp");

        e.Pick("Select item", "Tender Lamp");
        // The tender button is found by the view model's own caption, so the test follows whatever
        // text that caption holds.
        await e.Click(e.Vm.TenderButtonText);
        Assert.True(e.Vm.IsTenderOpen);
        e.Type(e.Box("UPI"), "200");
        e.Pick("Bank the UPI payment goes to", "Tender UPI Bank");
        var bill = await e.SaveAsync(e.Vm.TenderSaveText);

        var total = bill.Lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount);
        Assert.Contains(bill.Lines, l => l.LedgerId == upiBank.Id && l.Side == BalanceType.Debit && l.Amount == 200);
        // UPI takes 200 into the picked bank, and Cash takes the rest of the bill's debit total.
        Assert.Contains(bill.Lines, l => l.LedgerName == "Cash" && l.Side == BalanceType.Debit && l.Amount == total - 200);
    }

    [AvaloniaFact]
    public async Task A_held_bill_is_recalled_from_the_list_and_saved()
    {
        var s = await SignedIn();
        var units = await s.Client.Inventory.GetUnitsAsync(s.CompanyId);
        var (box, piece) = (units.ElementAt(0), units.ElementAt(1));
        await s.Client.Inventory.CreateStockItemAsync(s.CompanyId, new CreateStockItemCommand(s.CompanyId, "Held Fan", box.Id, 600, 420, 50, 420,
            "7323", 12m, AlternateUnitId: piece.Id, AlternateUnitConversionFactor: 12));
        var e = await VoucherEntryDriver.OpenAsync(s, VoucherCategory.Sales, "Held Fan");

        e.Pick("Select item", "Held Fan");
        // The line is held in the alternate unit, so the recall must restore both the unit and the
        // quantity.
        await e.Click(e.Row(0), box.Symbol);                                   // held in its other unit
        e.Type(e.Box("Qty", e.Row(0)), "6");
        await e.Click("Hold · F6");
        // Holding takes the line off the screen, so the bill saved below can only hold what the
        // recall brings back.
        Assert.DoesNotContain(e.Vm.ItemLines, l => l.StockItemName == "Held Fan");
        await e.Click("↩ Recall");
        await e.Click("↩ Bring back");
        var bill = await e.SaveAsync();

        var line = Assert.Single(bill.ItemLines);
        // 6 pieces at a factor of 12 is 0.5 base units at 600, so 300, and the stock falls from 50
        // to 49.5.
        Assert.Equal(("Held Fan", false, 0.5m, 600m, 300m), (line.StockItemName, line.IsInward, line.Quantity, line.Rate, line.Amount));
        Assert.Equal(49.5m, (await s.Client.Inventory.GetStockItemsAsync(s.CompanyId)).Single(i => i.Name == "Held Fan").CurrentStockQty);
    }

    [AvaloniaFact]
    public async Task A_bill_to_the_default_cash_party_splits_its_gst_on_a_fresh_screen_and_on_the_next_bill()
    {
        // The company is created through the onboarding wizard, so its sales and tax ledgers are
        // the ones the wizard sets up.
        var owner = await SignedIn();                                         // a company of its own: its sales ledger is the wizard's
        var settings = new ElraTro.Desktop.Core.Settings.LocalSettingsStore(Path.Combine(Directory.CreateTempSubdirectory("elratro-cash-gst-").FullName, "settings.json"));
        var wizard = new OnboardingWizardViewModel(owner.Client, settings) { CompanyName = "Cash Mug Traders", IsGstRegistered = true, Gstin = "29ABCDE1234F3Z3" };
        // The company is placed in Karnataka. Pune Buyer's Maharashtra then makes that bill out of
        // state.
        wizard.State = wizard.States.First(x => x.Contains("Karnataka"));
        await wizard.FinishAsync();
        var company = (await owner.Client.Companies.GetAllAsync()).Single(c => c.Name == "Cash Mug Traders");
        // The new company becomes the active one in its own settings file, which the Session below
        // uses.
        settings.Set("ActiveCompanyId", company.Id);
        var s = new Session(owner.Client, settings, company.Id);
        var box = (await s.Client.Inventory.GetUnitsAsync(s.CompanyId)).First();
        await s.Client.Inventory.CreateStockItemAsync(s.CompanyId, new CreateStockItemCommand(s.CompanyId, "Cash Mug", box.Id, 600, 420, 50, 420, "6912", 12m));
        var debtors = (await s.Client.AccountGroups.GetAllAsync(s.CompanyId)).First(g => g.Name == "Sundry Debtors").Id;
        await s.Client.Ledgers.CreateAsync(s.CompanyId, new CreateLedgerCommand(s.CompanyId, "Pune Buyer", debtors, 0, BalanceType.Debit,
            false, false, null, null, null, null, "Maharashtra", null, null, null));
        await Ledger(s, "Mysuru Buyer", "Sundry Debtors");
        var e = await VoucherEntryDriver.OpenAsync(s, VoucherCategory.Sales, "Cash Mug");
        static string Posted(BranoRel.Application.Features.Vouchers.Dtos.VoucherDto bill) =>
            string.Join(", ", bill.Lines.OrderBy(l => l.LedgerName, StringComparer.Ordinal).Select(l => $"{l.LedgerName} {l.Side} {l.Amount:0}"));

        // 600 at 12% is 72 of tax. Within the state it is split into CGST 36 and SGST 36, and Cash
        // is debited 600 + 72 = 672.
        const string split = "CGST Credit 36, Cash Debit 672, SGST Credit 36, Sales Account Credit 600";
        e.Pick("Select item", "Cash Mug");                                    // the party left at its default, Cash
        Assert.Null(e.Vm.TaxHint);
        Assert.Equal(split, Posted(await e.SaveAsync()));
        e.Pick("Select item", "Cash Mug");                                    // the next bill on the same screen
        Assert.Equal(split, Posted(await e.SaveAsync()));
        await e.Click("Party ▾");
        e.Pick("Select party", "Pune Buyer");
        e.Pick("Select item", "Cash Mug");
        // An out-of-state party gets the whole 72 as IGST instead of the split.
        Assert.Equal("IGST Credit 72, Pune Buyer Debit 672, Sales Account Credit 600", Posted(await e.SaveAsync()));
        e.Pick("Select item", "Cash Mug");                                    // back at Cash after the out-of-state bill
        // Once the out-of-state bill is saved, the next bill is back on Cash and the split
        // returns. This shows the IGST choice was not carried over.
        Assert.Equal(split, Posted(await e.SaveAsync()));
        // Picked by hand, IGST stays on the following bills, even for a party in the same state,
        // as the last assertion checks.
        e.Pick("Select tax ledger (GST)", "IGST");                            // picked by hand: kept on the next bills
        e.Pick("Select item", "Cash Mug");
        Assert.Equal("Cash Debit 672, IGST Credit 72, Sales Account Credit 600", Posted(await e.SaveAsync()));
        e.Pick("Select item", "Cash Mug");
        Assert.Equal("Cash Debit 672, IGST Credit 72, Sales Account Credit 600", Posted(await e.SaveAsync()));
        e.Pick("Select party", "Mysuru Buyer");
        Assert.Equal("IGST", e.Vm.TaxLedger?.Name);
    }

    [AvaloniaFact]
    public async Task Todays_bills_list_the_days_sales_and_open_one()
    {
        var s = await SignedIn();
        var item = await Item(s, "Listed Heater", 2000);
        var ledgers = (await s.Client.Ledgers.GetAllAsync(s.CompanyId, 1, 1000)).Items;
        var sales = (await s.Client.VoucherTypes.GetAllAsync(s.CompanyId)).First(t => t.Category == VoucherCategory.Sales);
        // The sale is created through the client, not on the screen, so the list must load it from
        // the server.
        var sale = await s.Client.Vouchers.CreateAsync(s.CompanyId, new CreateVoucherCommand(s.CompanyId, sales.Id, TrialDay, null, null, null, Guid.NewGuid(),
            [new(ledgers.First(l => l.Name == "Cash").Id, BalanceType.Debit, 2000, null), new(ledgers.First(l => l.Name == "Sales Account").Id, BalanceType.Credit, 2000, null)],
            [new VoucherItemLineInput(item, 1, 2000, 2000, null, false)], BuyerName: "Walk-in Listed"));
        var e = await VoucherEntryDriver.OpenAsync(s, VoucherCategory.Sales);
        Guid? opened = null;
        // RequestEdit carries the id of the bill that was opened. The test records it instead of
        // opening another screen.
        e.Vm.RequestEdit += id => opened = id;

        await e.Click("Today's bills");
        // The list loads asynchronously, so this waits for the row's button before pressing it.
        await Until(() => e.Shown<Button>().Any(b => b.CommandParameter is BillListRow r && r.Number == sale.VoucherNumber));
        await VoucherEntryDriver.Press(e.Shown<Button>().Single(b => b.CommandParameter is BillListRow r && r.Number == sale.VoucherNumber));

        Assert.Equal(sale.Id, opened);
    }

    [AvaloniaFact]
    public async Task A_b2b_invoice_opens_the_e_invoice_panel_when_e_invoicing_is_on()
    {
        var s = await SignedIn();
        var settings = new ElraTro.Desktop.Core.Settings.LocalSettingsStore(Path.Combine(Directory.CreateTempSubdirectory("elratro-einvoice-").FullName, "settings.json"));
        var wizard = new OnboardingWizardViewModel(s.Client, settings)
            { CompanyName = "Invoice Registered Traders", IsGstRegistered = true, Gstin = "29ABCDE1234F2Z4", IsEInvoiceApplicable = true };
        wizard.State = wizard.States.First(x => x.Contains("Karnataka"));
        await wizard.FinishAsync();
        var company = (await s.Client.Companies.GetAllAsync()).Single(c => c.Name == "Invoice Registered Traders");
        settings.Set("ActiveCompanyId", company.Id);
        var b2b = new Session(s.Client, settings, company.Id);
        await Ledger(b2b, "Registered Buyer", "Sundry Debtors");
        await Item(b2b, "Invoice Router", 3000);
        var e = await VoucherEntryDriver.OpenAsync(b2b, VoucherCategory.Sales, "Invoice Router");

        await e.Click("Party ▾");
        e.Pick("Select party", "Registered Buyer");
        await e.Click("Party details");
        // A buyer GSTIN and pincode on the bill make it B2B, so it is saved with BuyerGstin set.
        e.Type(e.Box("Buyer GSTIN"), "29AAACR5055K1Z5");
        e.Type(e.Box("Buyer pincode"), "560001");
        e.Pick("Select item", "Invoice Router");
        var bill = await e.SaveAsync();
        // The panel opens after the save, so this waits for IsComplianceOpen instead of checking
        // at once.
        await Until(() => e.Vm.IsComplianceOpen);

        Assert.Equal("29AAACR5055K1Z5", bill.BuyerGstin);
        var panel = e.Shown<ECompliancePanel>().Single();
        Assert.Equal($"Bill {bill.VoucherNumber} needs an e-Invoice", ((EComplianceViewModel)panel.DataContext!).Title);
    }

    /// <summary>The voucher entry screen in a headless window, driven through its controls.</summary>
    private sealed class VoucherEntryDriver(Session session, VoucherEntryViewModel vm, Window window)
    {
        /// <summary>
        /// The view model behind the window, so tests can read state the screen shows, such as
        /// errors, the last saved id and open panels.
        /// </summary>
        public VoucherEntryViewModel Vm { get; } = vm;

        /// <summary>Opens a new voucher of the kind as the main window does, dated the 1st in its date
        /// picker; waits for the stock item named when one is to be picked.</summary>
        public static async Task<VoucherEntryDriver> OpenAsync(Session s, VoucherCategory kind, string? item = null)
        {
            var vm = new VoucherEntryViewModel(s.Client, s.Settings);
            // The window is large because Shown only finds controls that are effectively visible.
            var window = new Window { Width = 1600, Height = 1400, Content = new VoucherEntryView { DataContext = vm } };
            window.Show();
            // The kind is set before the item wait, because the stock items load while the voucher
            // is being initialised.
            await vm.InitializeNewVoucherAsync(kind);
            // Waits only when a test names an item. Otherwise the picker's list could still be
            // empty when Pick searches it.
            if (item is not null) await Until(() => vm.StockItems.Any(i => i.Name == item));
            var e = new VoucherEntryDriver(s, vm, window);
            await e.Settle();
            // The first visible date picker is the voucher date, so each voucher is dated
            // TrialDay.
            e.Shown<CalendarDatePicker>().First().SelectedDate = TrialDay.ToDateTime(TimeOnly.MinValue);
            // Settles again, so whatever the date change starts has run before the first action.
            await e.Settle();
            return e;
        }

        public IEnumerable<T> Shown<T>(Visual? within = null) where T : Control =>
            (within ?? window).GetVisualDescendants().OfType<T>().Where(c => c.IsEffectivelyVisible);

        /// <summary>
        /// Item rows are the grids named ItemLineRowGrid, in the order they are shown, so 0 is the
        /// first line.
        /// </summary>
        public Grid Row(int index) => Shown<Grid>().Where(g => g.Name == "ItemLineRowGrid").ElementAt(index);

        public TextBox Box(string watermark, Visual? within = null, int index = 0) =>
            Shown<TextBox>(within).Where(t => t.Watermark == watermark).ElementAt(index);

        /// <summary>Chooses the named entry in the picker's list, as a click in its drop-down does.</summary>
        public void Pick(string placeholder, string name, int index = 0)
        {
            var picker = Shown<SearchComboBox>().Where(p => p.PlaceholderText == placeholder).ElementAt(index);
            // Finds the entry by reading a Name property through reflection, since the picker's
            // items can be of any type. It throws if no item has that name.
            var entry = picker.ItemsSource!.Cast<object>().First(i => (string?)i.GetType().GetProperty("Name")!.GetValue(i) == name);
            // Sets the inner AutoCompleteBox's SelectedItem, as a click in its drop-down would, so
            // the picker's own selection handling runs.
            picker.GetVisualDescendants().OfType<AutoCompleteBox>().First().SelectedItem = entry;
            // Runs the queued UI jobs, so bindings and the handlers that follow the selection
            // finish before the next step.
            Dispatcher.UIThread.RunJobs();
        }

        public void Type(TextBox box, string text)
        {
            box.Text = text;
            // Flushes the dispatcher, so the typed text reaches the view model through its binding
            // before anything reads it.
            Dispatcher.UIThread.RunJobs();
        }

        public Task Click(string caption) => Click(window, caption);

        public async Task Click(Visual within, string caption)
        {
            // Matches the first visible button whose caption starts with the text, so "Save" also
            // finds "Save · Ctrl+S". Buttons with no caption never match.
            await Press(Shown<Button>(within).First(b => Caption(b)?.StartsWith(caption) == true));
            await Settle();
        }

        public static async Task Press(Button button)
        {
            // An async command is awaited, so its work, such as a save, has finished on return.
            // Other commands run synchronously.
            if (button.Command is IAsyncRelayCommand command) await command.ExecuteAsync(button.CommandParameter);
            else button.Command!.Execute(button.CommandParameter);
            Dispatcher.UIThread.RunJobs();
        }

        /// <summary>Presses the save button and reads back the voucher it saved.</summary>
        public async Task<BranoRel.Application.Features.Vouchers.Dtos.VoucherDto> SaveAsync(string button = "Save · Ctrl+S")
        {
            await Click(button);
            // Fails with the screen's error message if the save was refused, before it looks for a
            // saved id.
            Assert.Null(Vm.ErrorMessage);
            var id = Assert.NotNull(Vm.LastSavedId);
            // Reads the voucher back from the server, so the assertions check what was stored, not
            // what the screen holds.
            return await session.Client.Vouchers.GetByIdAsync(session.CompanyId, id);
        }

        public async Task Settle()
        {
            // Five rounds of running UI jobs with a 40 ms pause, about 200 ms in all, give async
            // continuations and the work they queue time to finish.
            for (var i = 0; i < 5; i++)
            {
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(40);
            }
        }

        /// <summary>
        /// The caption is plain string content or the text of a TextBlock. Any other content gives
        /// null.
        /// </summary>
        private static string? Caption(Button b) => b.Content as string ?? (b.Content as TextBlock)?.Text;
    }
}
