/*
 * Checks the trial balance, the GST return sections and the cash and funds flow reports against
 * small sets of vouchers. The vouchers are posted through the SalesBooks helper or through direct
 * CreateVoucherCommand calls. Each test opens its own books on the server the collection shares,
 * posts one or two vouchers and compares report totals with amounts worked out by hand.
 */
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class ReportsTests(ErpServer server)
{
    [Fact]
    public async Task Trial_balance_after_a_sale_balances_and_gstr1_shows_the_sale_to_a_registered_party_as_b2b()
    {
        var books = await SalesBooks.OpenAsync(server);
        // Ten units at 100 make 1,000 taxable plus 9% CGST (90) and 9% SGST (90), so the party is
        // debited 1,180.
        var sale = await books.SellAsync(10, 100m);

        var trial = await server.SendAsync(new GetTrialBalanceQuery(books.Company.Id, new DateOnly(2025, 6, 30), null), books.Owner);
        // Each side totals 1,180: the party's debit against the 1,000 sales credit plus 180 of
        // tax.
        Assert.Equal(1180m, trial.TotalDebit);
        Assert.Equal(1180m, trial.TotalCredit);
        Assert.Contains(trial.Lines, l => l.LedgerName == "Ravi Traders" && l.TransactionDebit == 1180m);
        Assert.Contains(trial.Lines, l => l.LedgerName == "Sales Account" && l.TransactionCredit == 1000m);

        var gstr1 = await server.SendAsync(new GetGstr1ReturnQuery(books.Company.Id, new DateOnly(2025, 6, 1), new DateOnly(2025, 6, 30)), books.Owner);
        // A party with a GSTIN lands in B2B, with one entry per invoice.
        var invoice = Assert.Single(gstr1.B2B);
        Assert.Equal(sale.VoucherNumber, invoice.VoucherNumber);
        Assert.Equal(SalesBooks.CustomerGstin, invoice.PartyGstin);
        Assert.Equal(1180m, invoice.InvoiceValue);
        var split = Assert.Single(invoice.RateSplits);
        // One 18% rate line, split evenly between central and state tax.
        Assert.Equal((18m, 1000m, 90m, 90m), (split.RatePercent, split.TaxableValue, split.CgstAmount, split.SgstAmount));
        Assert.Equal(1000m, gstr1.TotalTaxableValue);
    }

    [Fact]
    public async Task Gstr1_puts_a_small_sale_to_an_unregistered_party_in_b2cs_by_state_and_rate()
    {
        var books = await SalesBooks.OpenAsync(server);
        // Two sales to a party without a GSTIN, 200 and 300 taxable, which must merge into a
        // single line for their state and rate.
        await books.SellAsync(2, 100m, "Asha Stores");
        await books.SellAsync(3, 100m, "Asha Stores");

        var gstr1 = await server.SendAsync(new GetGstr1ReturnQuery(books.Company.Id, new DateOnly(2025, 6, 1), new DateOnly(2025, 6, 30)), books.Owner);

        Assert.Empty(gstr1.B2B);
        var line = Assert.Single(gstr1.B2CS);
        // 500 taxable at 18% gives 45 each of CGST and SGST.
        Assert.Equal(("Maharashtra", 18m, 500m, 45m, 45m), (line.PlaceOfSupplyState, line.RatePercent, line.TaxableValue, line.CgstAmount, line.SgstAmount));
    }

    [Fact]
    public async Task Cash_flow_summary_counts_a_receipt_with_a_discount_line_at_the_cash_received()
    {
        var books = await SalesBooks.OpenAsync(server);
        var companyId = books.Company.Id;
        var expenses = await server.QueryAsync(db => db.AccountGroups.SingleAsync(g => g.CompanyId == companyId && g.Name == "Indirect Expenses"));
        // Expense ledger that takes the discount given on the receipt.
        var discount = await server.SendAsync(new CreateLedgerCommand(companyId, "Discount Allowed", expenses.Id, 0m, BalanceType.Debit,
            false, false, null, null, null, null, null, null, null, null), books.Owner);
        var receipt = await server.QueryAsync(db => db.VoucherTypes
            .Where(t => t.CompanyId == companyId && t.Category == VoucherCategory.Receipt).Select(t => t.Id).FirstAsync());
        // The party pays off 1,000 as 900 in cash plus a 100 discount, so the voucher balances at
        // 1,000 on each side.
        await server.SendAsync(new CreateVoucherCommand(companyId, receipt, SalesBooks.Date, null, null, null, Guid.NewGuid(),
            [
                new(books.Ledgers["Cash"], BalanceType.Debit, 900m, null),
                new(discount.Id, BalanceType.Debit, 100m, null),
                new(books.Ledgers["Ravi Traders"], BalanceType.Credit, 1000m, null),
            ]), books.Owner);

        var flow = await server.SendAsync(new GetCashFlowSummaryQuery(companyId, SalesBooks.Date, SalesBooks.Date), books.Owner);

        // Only the 900 that reached cash counts as inflow, because the 100 discount moved no
        // money.
        Assert.Equal(900m, flow.TotalInflow);
    }

    [Fact]
    public async Task Funds_flow_summary_counts_the_profit_of_a_sale_once()
    {
        var books = await SalesBooks.OpenAsync(server);
        await books.SellAsync(10, 100m);

        var flow = await server.SendAsync(new GetFundsFlowSummaryQuery(books.Company.Id, SalesBooks.Date, SalesBooks.Date), books.Owner);

        // The Sales Accounts group must not show up as a source on top of the profit the sale
        // already yields.
        Assert.DoesNotContain(flow.Sources, s => s.GroupName == "Sales Accounts");
        // The funds-flow identity: sources equal applications plus the increase in working
        // capital.
        Assert.Equal(flow.TotalApplications + flow.WorkingCapitalIncrease, flow.TotalSources);
    }
}
