using BranoRel.Application.Features.Reports.Queries;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class ReportsTests(ErpServer server)
{
    [Fact]
    public async Task Trial_balance_after_a_sale_balances_and_gstr1_shows_the_sale_to_a_registered_party_as_b2b()
    {
        var books = await SalesBooks.OpenAsync(server);
        var sale = await books.SellAsync(10, 100m);

        var trial = await server.SendAsync(new GetTrialBalanceQuery(books.Company.Id, new DateOnly(2025, 6, 30), null), books.Owner);
        Assert.Equal(1180m, trial.TotalDebit);
        Assert.Equal(1180m, trial.TotalCredit);
        Assert.Contains(trial.Lines, l => l.LedgerName == "Ravi Traders" && l.TransactionDebit == 1180m);
        Assert.Contains(trial.Lines, l => l.LedgerName == "Sales Account" && l.TransactionCredit == 1000m);

        var gstr1 = await server.SendAsync(new GetGstr1ReturnQuery(books.Company.Id, new DateOnly(2025, 6, 1), new DateOnly(2025, 6, 30)), books.Owner);
        var invoice = Assert.Single(gstr1.B2B);
        Assert.Equal(sale.VoucherNumber, invoice.VoucherNumber);
        Assert.Equal(SalesBooks.CustomerGstin, invoice.PartyGstin);
        Assert.Equal(1180m, invoice.InvoiceValue);
        var split = Assert.Single(invoice.RateSplits);
        Assert.Equal((18m, 1000m, 90m, 90m), (split.RatePercent, split.TaxableValue, split.CgstAmount, split.SgstAmount));
        Assert.Equal(1000m, gstr1.TotalTaxableValue);
    }

    [Fact]
    public async Task Gstr1_puts_a_small_sale_to_an_unregistered_party_in_b2cs_by_state_and_rate()
    {
        var books = await SalesBooks.OpenAsync(server);
        await books.SellAsync(2, 100m, "Asha Stores");
        await books.SellAsync(3, 100m, "Asha Stores");

        var gstr1 = await server.SendAsync(new GetGstr1ReturnQuery(books.Company.Id, new DateOnly(2025, 6, 1), new DateOnly(2025, 6, 30)), books.Owner);

        Assert.Empty(gstr1.B2B);
        var line = Assert.Single(gstr1.B2CS);
        Assert.Equal(("Maharashtra", 18m, 500m, 45m, 45m), (line.PlaceOfSupplyState, line.RatePercent, line.TaxableValue, line.CgstAmount, line.SgstAmount));
    }
}
