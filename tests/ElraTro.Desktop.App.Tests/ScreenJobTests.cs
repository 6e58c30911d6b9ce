/*
 * Runs the main job of several screens by calling their view models directly against the embedded
 * server. The signed-in session is built once per HostFixture and shared by every test of the
 * class, including the Avalonia ones. All tests therefore work in one company and must use names
 * of their own. Building the session logs in as the owner with a default password, changes it, and
 * creates a company through the onboarding wizard. Tests whose vouchers the server dates today
 * branch on TrialTakesToday, since the trial accepts dates only on the 1st or 2nd.
 */
using System.Runtime.CompilerServices;
using BranoRel.Application.Features.BankReconciliation;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.Tests;

/// <summary>
/// The main job of the quotation, exchange, bank reconciliation, payment approval and pending
/// sales order screens, each through its view model against the embedded server: the owner signed
/// in and one company made through the onboarding wizard, as a new user starts.
/// </summary>
public partial class ScreenJobTests(HostFixture fixture) : IClassFixture<HostFixture>
{
    /// <summary>
    /// What every test works with: the client, the settings store holding the active company, and
    /// that company's id.
    /// </summary>
    private sealed record Session(IElraTroClient Client, LocalSettingsStore Settings, Guid CompanyId);

    /// <summary>
    /// Holds the sign-in task per fixture, so callers await the same session and the entry is
    /// released with the fixture.
    /// </summary>
    private static readonly ConditionalWeakTable<HostFixture, Task<Session>> Sessions = new();

    /// <summary>
    /// GetValue runs OpenAsync only for the first caller per fixture; later calls get the same
    /// task, finished or not.
    /// </summary>
    private Task<Session> SignedIn() => Sessions.GetValue(fixture, f => OpenAsync(f.BaseUrl));

    private static async Task<Session> OpenAsync(string baseUrl)
    {
        var client = new ServiceCollection().AddElraTroClient(o => o.BaseUrl = baseUrl)
            .BuildServiceProvider().GetRequiredService<IElraTroClient>();
        // Settings live in a fresh temp folder, so the test run does not read or write a real
        // settings file.
        var settings = new LocalSettingsStore(Path.Combine(Directory.CreateTempSubdirectory("elratro-jobs-").FullName, "settings.json"));
        // The first known default password signs in, and the server then requires it changed. The
        // change is checked by the absence of an error.
        var login = new LoginViewModel(client, settings) { Email = "owner", Password = DefaultCredentials.KnownDefaults[0] };
        await login.LoginAsync();
        login.NewPassword = login.ConfirmNewPassword = "OwnerJobs2026";
        await login.ChangeDefaultPasswordAsync();
        Assert.Null(login.PasswordPromptError);
        // The company is GST registered with a Karnataka state, the same state Ledger gives every
        // party it creates.
        var wizard = new OnboardingWizardViewModel(client, settings) { CompanyName = "Jobs Traders", IsGstRegistered = true, Gstin = "29ABCDE1234F1Z5" };
        wizard.State = wizard.States.First(s => s.Contains("Karnataka"));
        await wizard.FinishAsync();
        var company = (await client.Companies.GetAllAsync()).Single(c => c.Name == "Jobs Traders");
        // Stored as the active company, read back by settings-based code such as the sales return
        // test's lookup.
        settings.Set("ActiveCompanyId", company.Id);
        return new Session(client, settings, company.Id);
    }

    /// <summary>The trial dates vouchers on the 1st or 2nd of a month only.</summary>
    private static readonly DateOnly TrialDay = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    /// <summary>Whether the trial takes a voucher the server dates today (an invoice made from an order, a UPI receipt).</summary>
    private static bool TrialTakesToday => DateTime.Today.Day <= 2;

    /// <summary>
    /// Matched with StartsWith, so only the start of the server's refusal must match.
    /// </summary>
    private const string TrialRefusal = "This is the trial version: vouchers can be dated only on the 1st or 2nd";

    /// <summary>
    /// Looks up the first group of that name and creates a ledger with an optional opening balance,
    /// debit by default, in Karnataka.
    /// </summary>
    private static async Task<LedgerDto> Ledger(Session s, string name, string group, decimal opening = 0, BalanceType side = BalanceType.Debit)
    {
        var groupId = (await s.Client.AccountGroups.GetAllAsync(s.CompanyId)).First(g => g.Name == group).Id;
        return await s.Client.Ledgers.CreateAsync(s.CompanyId, new CreateLedgerCommand(s.CompanyId, name, groupId, opening, side,
            false, false, null, null, null, null, "Karnataka", null, null, null));
    }

    /// <summary>
    /// Creates a stock item on the company's first unit, at the given rate, and returns its id.
    /// </summary>
    private static async Task<Guid> Item(Session s, string name, decimal rate)
    {
        var unit = (await s.Client.Inventory.GetUnitsAsync(s.CompanyId)).First().Id;
        return (await s.Client.Inventory.CreateStockItemAsync(s.CompanyId, new CreateStockItemCommand(
            s.CompanyId, name, unit, rate, rate * 0.8m, 50, rate * 0.8m, "7323", 18m))).Id;
    }

    /// <summary>A sales order of one line, saved as the order entry saves it.</summary>
    private static async Task<Guid> SalesOrder(Session s, string customer, string item, decimal amount)
    {
        // Makes a fresh customer ledger and item each call, so each test must pass names not used
        // before.
        var party = await Ledger(s, customer, "Sundry Debtors");
        var itemId = await Item(s, item, amount);
        var type = (await s.Client.VoucherTypes.GetAllAsync(s.CompanyId)).First(t => t.Category == VoucherCategory.SalesOrder);
        // The order has no ledger entries, only one item line of quantity 1 priced at the amount,
        // and names the party.
        return (await s.Client.Vouchers.CreateAsync(s.CompanyId, new CreateVoucherCommand(s.CompanyId, type.Id,
            TrialDay, null, null, null, Guid.NewGuid(), [],
            [new VoucherItemLineInput(itemId, 1, amount, amount, null, false)], BuyerName: customer, PartyLedgerId: party.Id))).Id;
    }

    /// <summary>
    /// Polls every 100 ms for up to 300 tries, about thirty seconds, without running dispatcher
    /// jobs itself. The final assert fails the test if the condition never held.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    [Fact]
    public async Task A_two_line_quotation_is_saved_and_converted_to_a_sales_invoice()
    {
        var s = await SignedIn();
        await Ledger(s, "Quote Customer", "Sundry Debtors");
        await Item(s, "Quote Kettle", 1000);
        await Item(s, "Quote Mug", 200);
        var vm = new QuotationsViewModel(s.Client, s.Settings);
        Guid? opened = null;
        // Captures the id of the invoice the view model asks to open after conversion.
        vm.RequestOpenVoucher += id => opened = id;

        await vm.LoadAsync();
        Assert.Null(vm.ErrorMessage);
        await vm.NewQuotationAsync();
        vm.Customer = vm.Customers.First(c => c.Name == "Quote Customer");
        vm.QuoteDate = TrialDay.ToDateTime(TimeOnly.MinValue);
        vm.ItemToAdd = vm.Items.First(i => i.Name == "Quote Kettle");
        // Picking an item adds a line and then clears the picker; waiting for both means the next
        // pick starts from an empty picker.
        await Until(() => vm.Lines.Count == 1 && vm.ItemToAdd is null);
        vm.ItemToAdd = vm.Items.First(i => i.Name == "Quote Mug");
        await Until(() => vm.Lines.Count == 2 && vm.ItemToAdd is null);
        // Sets three mugs on the second line before saving, so the quote's total checks more than
        // the two default quantities.
        vm.Lines[1].Quantity = 3;
        await vm.SaveAsync();
        Assert.Null(vm.ErrorMessage);

        var quote = Assert.Single(vm.Quotations);
        Assert.Equal(2, quote.ItemCount);
        Assert.Equal(vm.TotalAmount, quote.TotalAmount);
        vm.SelectedQuotation = quote;
        await vm.ConvertToInvoiceAsync(null);
        // Outside the 1st and 2nd the conversion is expected to fail with the trial refusal.
        if (!TrialTakesToday)
        {
            // The invoice is dated today, which the trial refuses: nothing is converted.
            Assert.StartsWith(TrialRefusal, vm.ErrorMessage);
            Assert.Null(opened);
            return;
        }
        Assert.Null(vm.ErrorMessage);

        // NotNull both asserts that an invoice was opened and returns its id.
        var invoice = await s.Client.Vouchers.GetByIdAsync(s.CompanyId, Assert.NotNull(opened));
        Assert.Equal(VoucherCategory.Sales, invoice!.VoucherCategory);
        Assert.Equal(2, invoice.ItemLines.Count);
    }

    [Fact]
    public async Task An_exchange_entry_is_saved_and_listed_with_its_value()
    {
        var s = await SignedIn();
        var vm = new ExchangeViewModel(s.Client, s.Settings);
        // Loading first gives the entry its first item row, which is filled in below.
        await vm.LoadCommand.ExecuteAsync(null);
        vm.CustomerName = "Walk-in Ravi";
        vm.ExchangeDate = TrialDay;
        vm.Items[0].Description = "Old mixer";
        vm.Items[0].Rate = 450;
        await vm.SaveAsync();

        Assert.Null(vm.ErrorMessage);
        Assert.True(vm.HasSaved);
        var row = Assert.Single(vm.References);
        // The whole 450 of the old item is still available to set against a sale.
        Assert.Equal(450, row.Available);
        Assert.Equal("Walk-in Ravi", row.Customer);
    }

    [Fact]
    public async Task A_upi_payment_is_matched_to_its_bank_statement_line()
    {
        var s = await SignedIn();
        var bank = await Ledger(s, "Recon Bank", "Bank Accounts");
        var order = await SalesOrder(s, "Recon Customer", "Recon Fan", 1500);
        var orders = new PendingSalesOrdersViewModel(s.Client, s.Settings);
        await orders.LoadOrdersAsync();
        // Opens the dispatch panel for this order, where the UPI payment and its reference are
        // recorded.
        await orders.OpenDispatchAsync(orders.Orders.Single(o => o.VoucherId == order));
        orders.UpiAmount = 1500;
        orders.UpiUtr = "412345678901";
        await orders.RecordUpiPaymentAsync();
        // Imports one bank line for the same 1500 but with a bank reference that differs from the
        // UTR.
        await s.Client.HttpClient.PostAsync<ImportBankStatementResult>($"api/v1/companies/{s.CompanyId}/bank-reconciliation/import",
            new ImportBankStatementRequest("statement.csv",
                [new BankLineInput(TrialDay, "UPI CR Recon Customer", "BANKREF-55", null, 1500, null)], bank.Id));

        var vm = new BankReconciliationViewModel(s.Client, s.Settings);
        await vm.LoadAsync();
        vm.BankLedger = vm.BankLedgers.First(b => b.Id == bank.Id);
        // The imported line stays unmatched whether or not the UPI receipt was saved.
        Assert.Equal(1, vm.Summary!.UnmatchedLineCount);
        if (!TrialTakesToday)
        {
            // The UPI receipt is dated today, which the trial refuses: no payment awaits a match. (The
            // bank's reference is not the UTR, so the import cannot match it by itself.)
            Assert.StartsWith(TrialRefusal, orders.DispatchError);
            Assert.Empty(vm.Payments);
            return;
        }
        Assert.Null(orders.DispatchError);
        // The payment awaiting a match is the one recorded against this order, with match
        // suggestions for it.
        Assert.Equal(order, vm.SelectedPayment!.OrderVoucherId);
        Assert.True(vm.HasSuggestions);
        await vm.MarkCreditedAsync();

        Assert.Null(vm.ErrorMessage);
        Assert.Empty(vm.Payments);
        // Marking it credited clears the waiting list and counts one credited payment.
        Assert.Equal(1, vm.Summary!.CreditedCount);
        // Under the matched filter the bank line shows up with its own reference.
        vm.LineFilter = vm.LineFilters.First(f => f.Code == "matched");
        await vm.LoadLinesAsync();
        Assert.Equal("BANKREF-55", Assert.Single(vm.Lines).Reference);
    }

    [Fact]
    public async Task A_payment_proposal_is_made_for_a_creditor()
    {
        var s = await SignedIn();
        // The bank has an opening balance of 20000, and the supplier a credit balance of 6000 that
        // the proposal should cover.
        await Ledger(s, "Proposal Bank", "Bank Accounts", 20000);
        await Ledger(s, "Proposal Supplier", "Sundry Creditors", 6000, BalanceType.Credit);
        var vm = new PaymentApprovalsViewModel(s.Client, s.Settings);
        await vm.InitializeAsync();
        // Approvals are switched on and saved before any proposal is made.
        vm.IsEnabled = true;
        await vm.SaveSettingAsync();
        Assert.Null(vm.ErrorMessage);

        var creditor = vm.Creditors.Single(c => c.Creditor.LedgerName == "Proposal Supplier");
        creditor.IsSelected = true;
        // Filling the row sets its amount to the creditor's 6000 outstanding.
        vm.FillRow(creditor);
        Assert.Equal(6000, creditor.Amount);
        await vm.SubmitProposalsAsync();

        Assert.Null(vm.ErrorMessage);
        await vm.LoadQueueAsync();
        var proposal = Assert.Single(vm.Proposals);
        Assert.Equal(("Proposal Supplier", 6000m), (proposal.PartyLedgerName, proposal.Amount));
    }

    [Fact]
    public async Task A_sales_order_is_marked_delivered()
    {
        var s = await SignedIn();
        var order = await SalesOrder(s, "Delivery Customer", "Delivery Cooler", 800);
        var vm = new PendingSalesOrdersViewModel(s.Client, s.Settings);
        await vm.LoadOrdersAsync();
        vm.SelectedOrder = vm.Orders.Single(o => o.VoucherId == order);
        // With a null argument, the dispatch panel opens for the selected order.
        await vm.OpenDispatchAsync(null);
        Assert.True(vm.IsDispatchOpen);
        vm.DispatchStatus = vm.StatusOptions.First(o => o.Value == DeliveryStatus.Delivered);
        vm.VehicleNumber = "ka01ab1234";
        await vm.SaveDispatchAsync();

        Assert.Null(vm.DispatchError);
        Assert.False(vm.IsDispatchOpen);
        var saved = await s.Client.Vouchers.GetByIdAsync(s.CompanyId, order);
        Assert.Equal(DeliveryStatus.Delivered, saved!.DeliveryStatus);
        // The delivered date is today's date.
        Assert.Equal(DateOnly.FromDateTime(DateTime.Today), saved.DeliveredDate);
        // The vehicle number typed in lower case is listed in upper case.
        Assert.Equal("KA01AB1234", vm.Orders.Single(o => o.VoucherId == order).DeliveryVehicleNumber);
    }
}
