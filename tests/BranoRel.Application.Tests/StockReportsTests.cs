/*
 * Moves stock through purchase, sale and sales-return vouchers and checks the trial balance, the
 * stock movement report, the top items report and the top customers reports. BuyAsync posts a cash
 * purchase and is internal static so other test classes can reuse it. ReturnAsync returns part of
 * an invoice's single item line and settles it against the party's account. Each test builds its
 * own books on the collection's shared server and asserts figures traced from the quantities and
 * rates.
 */
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Application.Features.Vouchers.Returns;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

/// <summary>Stock bought, sold and returned, as the trial balance and the stock movement report show it.</summary>
[Collection(ErpServer.Collection)]
public class StockReportsTests(ErpServer server)
{
    /// <summary>
    /// The last day of the month covered by the reports, used as the upper date of their ranges.
    /// </summary>
    private static readonly DateOnly MonthEnd = new(2025, 6, 30);

    /// <summary>Buys quantity x rate of the books' item for cash through CreateVoucherCommand.</summary>
    internal static async Task<VoucherDto> BuyAsync(ErpServer server, SalesBooks books, decimal quantity, decimal rate)
    {
        // The company's first purchase voucher type.
        var purchase = await server.QueryAsync(db => db.VoucherTypes
            .Where(t => t.CompanyId == books.Company.Id && t.Category == VoucherCategory.Purchase).Select(t => t.Id).FirstAsync());
        // Both ledger lines and the item line carry quantity × rate (for example 100 × 80 =
        // 8,000), so the voucher balances and the stock enters at cost.
        return await server.SendAsync(new CreateVoucherCommand(books.Company.Id, purchase, SalesBooks.Date, "Stock", null, null, Guid.NewGuid(),
            [
                new(books.Ledgers["Purchase Account"], BalanceType.Debit, quantity * rate, null),
                new(books.Ledgers["Cash"], BalanceType.Credit, quantity * rate, null),
            ],
            [new(books.ItemId, quantity, rate, quantity * rate, "Stock")]), books.Owner);
    }

    /// <summary>
    /// Single() needs the invoice to have exactly one item line; the returned value is settled
    /// against the party's account.
    /// </summary>
    private Task<SalesReturnResultDto> ReturnAsync(SalesBooks books, VoucherDto invoice, decimal quantity) =>
        server.SendAsync(new CreateSalesReturnFromInvoiceCommand(books.Company.Id, invoice.Id, SalesBooks.Date,
            [new(invoice.ItemLines.Single().Id, quantity)], SalesReturnSettlement.PartyAccount, Guid.NewGuid()), books.Owner);

    [Fact]
    public async Task Trial_balance_foots_when_stock_valued_from_inventory_has_moved()
    {
        var books = await SalesBooks.OpenAsync(server);
        // Buys 100 at 80 before selling 10, so the sale has stock and a closing stock value
        // remains.
        await BuyAsync(server, books, 100, 80m);
        await books.SellAsync(10, 100m);

        var trial = await server.SendAsync(new GetTrialBalanceQuery(books.Company.Id, MonthEnd, null), books.Owner);

        // Stock valued from inventory appears as a debit on Stock in Hand.
        Assert.Contains(trial.Lines, l => l.LedgerName == "Stock in Hand" && l.Debit > 0m);
        Assert.Equal(trial.TotalDebit, trial.TotalCredit);
        // The transaction columns must foot on their own as well as the closing totals.
        Assert.Equal(trial.Lines.Sum(l => l.TransactionDebit), trial.Lines.Sum(l => l.TransactionCredit));
    }

    [Fact]
    public async Task Stock_movement_of_an_item_bought_sold_and_returned_adds_up()
    {
        var books = await SalesBooks.OpenAsync(server);
        await BuyAsync(server, books, 100, 80m);
        // Buys 100, sells 10, then returns 2 of the sold units.
        await ReturnAsync(books, await books.SellAsync(10, 100m), 2);

        var report = await server.SendAsync(new GetStockMovementQuery(books.Company.Id, SalesBooks.Date, MonthEnd), books.Owner);

        var line = Assert.Single(report.Lines);
        // The return lowers outward instead of adding to inward: outward is 10 − 2 = 8 and closing
        // is 0 + 100 − 8 = 92.
        Assert.Equal((0m, 100m, 8m, 92m), (line.OpeningQty, line.InwardQty, line.OutwardQty, line.ClosingQty));
    }

    [Fact]
    public async Task Sales_return_from_an_invoice_posts_a_credit_note_that_credits_the_customer()
    {
        var books = await SalesBooks.OpenAsync(server);
        var invoice = await books.SellAsync(10, 100m);

        var result = await ReturnAsync(books, invoice, 2);

        Assert.Equal(VoucherCategory.CreditNote, result.Voucher.VoucherCategory);
        // The credit note refers back to the invoice by its number.
        Assert.Equal(invoice.VoucherNumber, result.Voucher.ReferenceNumber);
        Assert.Equal(236m, result.Amount); // 2 x 100 and 9% CGST + 9% SGST
        // The customer is credited the full 236, tax included.
        Assert.Contains(result.Voucher.Lines, l => l.LedgerId == books.Ledgers["Ravi Traders"] && l.Side == BalanceType.Credit && l.Amount == 236m);
        Assert.Equal(2m, Assert.Single(result.Voucher.ItemLines).Quantity);
    }

    [Fact]
    public async Task Top_moving_items_list_an_item_sold_on_a_sales_voucher()
    {
        var books = await SalesBooks.OpenAsync(server);
        await books.SellAsync(10, 100m);

        var report = await server.SendAsync(new GetTopMovingStockItemsQuery(books.Company.Id, SalesBooks.Date, MonthEnd), books.Owner);

        var item = Assert.Single(report.Items);
        // Sales value is the taxable 1,000 (10 × 100), without tax.
        Assert.Equal((10m, 1000m), (item.QuantitySold, item.SalesValue));
    }

    [Fact]
    public async Task Top_customers_take_a_sales_return_off_the_customer_sales()
    {
        var books = await SalesBooks.OpenAsync(server);
        await ReturnAsync(books, await books.SellAsync(10, 100m), 2);

        var report = await server.SendAsync(new GetTopCustomersMonthAndYearQuery(books.Company.Id), books.Owner);

        // 1,180 sold less the 236 returned.
        Assert.Equal(944m, Assert.Single(report.MonthItems).Amount);
    }

    [Fact]
    public async Task Top_customers_of_the_month_take_a_sales_return_off_the_customer_sales()
    {
        var books = await SalesBooks.OpenAsync(server);
        await ReturnAsync(books, await books.SellAsync(10, 100m), 2);

        var report = await server.SendAsync(new GetTopCustomersQuery(books.Company.Id), books.Owner);

        // 1,180 sold less the 236 returned, on the one invoice.
        var top = Assert.Single(report.Items);
        // The credit note is not counted as a second transaction, so there is one invoice at 944
        // net.
        Assert.Equal((944m, 1), (top.Amount, top.Count));
    }

    [Fact]
    public async Task Sales_return_listing_one_bill_line_twice_cannot_return_more_than_was_billed()
    {
        var books = await SalesBooks.OpenAsync(server);
        var invoice = await books.SellAsync(10, 100m);
        var lineId = invoice.ItemLines.Single().Id;

        // Each line alone (6 of 10) fits within the bill, but together they ask for 12 of the 10
        // billed, so repeated lines must be summed and the return refused.
        await Assert.ThrowsAsync<ValidationAppException>(() => server.SendAsync(new CreateSalesReturnFromInvoiceCommand(
            books.Company.Id, invoice.Id, SalesBooks.Date, [new(lineId, 6), new(lineId, 6)],
            SalesReturnSettlement.PartyAccount, Guid.NewGuid()), books.Owner));
    }
}
