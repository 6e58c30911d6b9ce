/*
 * Creates a bank ledger and a customer ledger with opening debit balances, plus a rent expense
 * ledger, then posts one payment of rent out of the bank. It checks that the bank statement and
 * the dashboard both start from the ledgers' openings. The dashboard's bank balance must agree
 * with the statement's closing figure.
 */
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class DashboardTests(ErpServer server)
{
    [Fact]
    public async Task Detailed_dashboard_starts_bank_and_customer_balances_at_their_openings()
    {
        var books = await SalesBooks.OpenAsync(server);
        var id = books.Company.Id;
        // Local helper: finds the company's group id by name, creates a ledger with a debit
        // opening in it and returns the new ledger's id.
        async Task<Guid> Ledger(string name, string group, decimal opening) => (await server.SendAsync(new CreateLedgerCommand(id, name,
            await server.QueryAsync(db => db.AccountGroups.Where(g => g.CompanyId == id && g.Name == group).Select(g => g.Id).SingleAsync()),
            opening, BalanceType.Debit, false, false, null, null, null, null, "Karnataka", null, null, null), books.Owner)).Id;
        var bank = await Ledger("Canara Bank", "Bank Accounts", 50000m);
        await Ledger("Opening Debtor", "Sundry Debtors", 2500m);
        var rent = await Ledger("Shop Rent", "Indirect Expenses", 0m);
        // FirstAsync takes any payment voucher type of the company, because only its category is
        // needed.
        var payment = await server.QueryAsync(db => db.VoucherTypes.Where(t => t.CompanyId == id && t.Category == VoucherCategory.Payment).Select(t => t.Id).FirstAsync());
        // Rent is debited and the bank credited with 3,000, so the bank moves from its 50,000
        // opening to 47,000.
        await server.SendAsync(new CreateVoucherCommand(id, payment, SalesBooks.Date, "June rent", null, null, Guid.NewGuid(),
            [new(rent, BalanceType.Debit, 3000m, null), new(bank, BalanceType.Credit, 3000m, null)], []), books.Owner);

        var statement = await server.SendAsync(new GetLedgerStatementQuery(id, bank, SalesBooks.Date, new DateOnly(2025, 6, 30)), books.Owner);
        var summary = await server.SendAsync(new GetDetailedDashboardSummaryQuery(id, new DateOnly(2025, 6, 30)), books.Owner);

        Assert.Equal((47000m, BalanceType.Debit), (statement.ClosingBalance, statement.ClosingBalanceType));
        Assert.Equal(47000m, summary.Kpis.BankBalance);
        // No sale is made here, so receivables equal the new debtor's 2,500 opening alone.
        Assert.Equal(2500m, summary.Kpis.TotalReceivables);
    }
}
