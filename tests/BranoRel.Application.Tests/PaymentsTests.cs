/*
 * Tests online-payment support: ensuring the gateway ledger more than once returns the same
 * ledger, and the counter's auto-print poll stays idle for a bill with no gateway payment.
 */
using BranoRel.Application.Features.Payments.Commands;
using BranoRel.Application.Features.Payments.Dtos;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class PaymentsTests(ErpServer server)
{
    [Fact]
    public async Task Online_payments_gateway_ledger_is_made_once_under_bank_accounts()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();

        var first = await server.SendAsync(new EnsureOnlinePaymentsGatewayLedgerCommand(company.Id), owner);
        // The second ensure returns the first ledger's id rather than making another one.
        var again = await server.SendAsync(new EnsureOnlinePaymentsGatewayLedgerCommand(company.Id), owner);

        Assert.Equal(first.Id, again.Id);
        Assert.Equal(("Online Payments Gateway", "Bank Accounts"), (first.Name, first.AccountGroupName));
    }

    [Fact]
    public async Task Counter_poll_for_a_paid_bill_to_print_is_idle_without_a_gateway_payment()
    {
        var books = await SalesBooks.OpenAsync(server);
        var sale = await books.SellAsync(1, 100m);

        var signal = await server.SendAsync(new ConsumeAutoPrintSignalCommand(books.Company.Id, sale.Id), books.Owner);

        // Record equality checks every field at once: no print due, and both values null.
        Assert.Equal(new AutoPrintSignalDto(false, null, null), signal);
    }
}
