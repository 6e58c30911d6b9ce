/*
 * A route collection takes a cash receipt from a customer, settles it against their open bills,
 * and posts it as a receipt voucher. BillAsync books sales carrying a new bill reference, and
 * Collection builds a one-customer request paid into a chosen ledger. Sending the same request
 * twice, with the same Guid, is expected to return the same collection. A ledger outside cash and
 * bank is expected to fail validation.
 */
using BranoRel.Application.Features.RouteCollections;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class RouteCollectionsTests(ErpServer server)
{
    [Fact]
    public async Task Line_receipt_settles_the_oldest_bill_first_and_the_surplus_stays_on_account()
    {
        var books = await SalesBooks.OpenAsync(server);
        // Ten at 100 with 9% CGST and 9% SGST gives 1000 + 90 + 90 = 1180 outstanding on INV-A.
        // One unit on INV-B gives 118, so 1298 is owed in all.
        await BillAsync(books, "INV-A", 10);
        await BillAsync(books, "INV-B", 1);
        // 1300 is 2 more than the 1298 owed, which leaves a surplus to stay on account.
        var request = Collection(books, 1300m);

        var collected = await server.SendAsync(new CreateRouteCollectionCommand(books.Company.Id, request), books.Owner);
        var again = await server.SendAsync(new CreateRouteCollectionCommand(books.Company.Id, request), books.Owner);

        var line = Assert.Single(collected.Lines);
        // INV-A, booked first, is cleared in full before INV-B. The remaining 2 goes on account,
        // moving the balance from 1298 to -2.
        Assert.Equal([("INV-A", 1180m), ("INV-B", 118m)], line.Allocations.Select(a => (a.BillReference, a.Amount)));
        Assert.Equal((2m, 1298m, -2m), (line.OnAccount, line.BalanceBefore, line.BalanceAfter));
        Assert.Equal((1300m, 1), (collected.TotalAmount, collected.CustomerCount));
        // The identical second request does not create a new collection; it returns the first
        // one's Id.
        Assert.Equal(collected.Id, again.Id);
        var receipt = await server.QueryAsync(db => db.Vouchers.Include(v => v.Lines).SingleAsync(v => v.Id == collected.ReceiptVoucherId));
        Assert.Equal(VoucherStatus.Posted, receipt.Status);
        // The posted receipt debits the Cash ledger with the full 1300, not just the 1298
        // allocated to bills.
        Assert.Contains(receipt.Lines, l => l.LedgerId == books.Ledgers["Cash"] && l.Side == BalanceType.Debit && l.Amount == 1300m);
    }

    [Fact]
    public async Task Collection_into_a_ledger_that_is_not_cash_or_bank_is_refused()
    {
        var books = await SalesBooks.OpenAsync(server);

        // The with expression changes only the receiving ledger, so the error keyed CashLedgerId
        // is due to that ledger alone.
        var ex = await Assert.ThrowsAsync<BranoRel.Shared.Exceptions.ValidationAppException>(() => server.SendAsync(
            new CreateRouteCollectionCommand(books.Company.Id, Collection(books, 100m) with { CashLedgerId = books.Ledgers["Sales Account"] }), books.Owner));

        Assert.Contains("CashLedgerId", ex.Errors.Keys);
    }

    /// <summary>
    /// Builds a request from collector "Suresh" into Cash, with one Ravi Traders line for the
    /// amount and an empty list as that line's third field. A fresh Guid is made per call.
    /// </summary>
    private static CreateRouteCollectionRequest Collection(SalesBooks books, decimal amount) =>
        new(SalesBooks.Date, null, null, "Suresh", null, books.Ledgers["Cash"], null, Guid.NewGuid(),
            [new(books.Ledgers["Ravi Traders"], amount, [])]);

    /// <summary>A sale to Ravi Traders booked bill-wise as a new reference.</summary>
    private Task BillAsync(SalesBooks books, string bill, decimal quantity)
    {
        var sale = books.SaleCommand(quantity, 100m);
        // SaleCommand puts the party debit first, so this is the line that carries the bill
        // allocation, for the party's full amount. The spread keeps the sales and tax lines
        // unchanged.
        var party = sale.Lines[0];
        return server.SendAsync(sale with
        {
            Lines = [party with { BillAllocations = [new BillAllocationInput(BillRefType.NewReference, bill, party.Amount, null)] }, .. sale.Lines.Skip(1)],
        }, books.Owner);
    }
}
