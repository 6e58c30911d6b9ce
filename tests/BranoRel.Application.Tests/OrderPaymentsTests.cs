/*
 * Tests taking payment against a sales order. GetOrderPaymentQuery reports the order's totals, and
 * a staff UPI payment posts a receipt voucher and lowers the balance due. A repeated UTR or an
 * amount above the balance is refused, and a voucher that is not a sales order is rejected.
 * OrderBooks books the order by reusing the SalesBooks sale command with the company's sales-order
 * voucher type.
 */
using BranoRel.Application.Features.OrderPayments;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class OrderPaymentsTests(ErpServer server)
{
    [Fact]
    public async Task Staff_upi_payment_posts_a_receipt_and_leaves_the_rest_due()
    {
        var books = await SalesBooks.OpenAsync(server);
        // 10 × 100 gives a taxable value of 1000.
        var order = await OrderBooks.OrderAsync(server, books, 10, 100m);
        // Pins the server clock to SalesBooks.Date until the method ends, when the using disposes
        // it.
        using var day = server.Clock.At(SalesBooks.Date);

        var before = await server.SendAsync(new GetOrderPaymentQuery(books.Company.Id, order), books.Owner);
        var after = await server.SendAsync(new RecordStaffUpiPaymentCommand(books.Company.Id, order, 500m, "UTR 4455-6677"), books.Owner);

        // Worked: subtotal 1000 + GST 180 = order value 1180. Nothing has been paid yet, so all
        // 1180 is due and payment is allowed.
        Assert.Equal((1000m, 180m, 1180m, 1180m, true), (before.Subtotal, before.GstAmount, before.OrderValue, before.BalanceDue, before.CanPay));
        // 1180 − 500 = 680 is still due after the UPI payment.
        Assert.Equal((500m, 680m), (after.PaidAmount, after.BalanceDue));
        var payment = Assert.Single(after.Payments);
        Assert.Equal(("Upi", "Awaiting", "UTR 4455-6677"), (payment.Method, payment.ReconStatus, payment.Reference));
        var receipt = await server.QueryAsync(db => db.Vouchers.Include(v => v.Lines).SingleAsync(v => v.Id == payment.ReceiptVoucherId));
        Assert.Equal(payment.ReceiptVoucherNumber, receipt.VoucherNumber);
        // The receipt credits the customer ledger "Ravi Traders" with the 500 paid.
        Assert.Contains(receipt.Lines, l => l.LedgerId == books.Ledgers["Ravi Traders"] && l.Side == BalanceType.Credit && l.Amount == 500m);
    }

    [Fact]
    public async Task Same_utr_twice_or_more_than_the_balance_is_refused()
    {
        var books = await SalesBooks.OpenAsync(server);
        // One unit at 100 with the same 18% GST gives an order value of 118; after the 18 paid
        // below, 100 is still due.
        var order = await OrderBooks.OrderAsync(server, books, 1, 100m);
        using var day = server.Clock.At(SalesBooks.Date);
        await server.SendAsync(new RecordStaffUpiPaymentCommand(books.Company.Id, order, 18m, "UTR445566"), books.Owner);

        // "utr-445566" differs from the first reference only in case and a hyphen, yet it is
        // refused as a conflict, so references are matched in a normalised form.
        await Assert.ThrowsAsync<ConflictException>(() =>
            server.SendAsync(new RecordStaffUpiPaymentCommand(books.Company.Id, order, 10m, "utr-445566"), books.Owner));
        // 100.01 is one paisa over the remaining 100, and the error is keyed to "Amount".
        var tooMuch = await Assert.ThrowsAsync<ValidationAppException>(() =>
            server.SendAsync(new RecordStaffUpiPaymentCommand(books.Company.Id, order, 100.01m, "UTR998877"), books.Owner));
        Assert.Contains("Amount", tooMuch.Errors.Keys);
    }

    [Fact]
    public async Task Payment_is_taken_only_against_a_sales_order()
    {
        var books = await SalesBooks.OpenAsync(server);
        var sale = await books.SellAsync(1, 100m);

        // The id is that of an ordinary sale voucher, so the payment query refuses it with a
        // conflict.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new GetOrderPaymentQuery(books.Company.Id, sale.Id), books.Owner));
    }
}

/// <summary>Sales orders of the <see cref="SalesBooks"/> customer, as the order screen books them.</summary>
internal static class OrderBooks
{
    /// <summary>
    /// Finds the company's first SalesOrder voucher type, posts the SalesBooks sale command under
    /// that type, and returns the new voucher's id.
    /// </summary>
    public static async Task<Guid> OrderAsync(ErpServer server, SalesBooks books, decimal quantity, decimal rate)
    {
        var orderType = await server.QueryAsync(db => db.VoucherTypes
            .Where(t => t.CompanyId == books.Company.Id && t.Category == VoucherCategory.SalesOrder).Select(t => t.Id).FirstAsync());
        var sale = books.SaleCommand(quantity, rate);
        // The with expression gives each call its own IdempotencyKey, whatever key SaleCommand
        // set, so each call books a separate order.
        var order = await server.SendAsync(sale with { VoucherTypeId = orderType, IdempotencyKey = Guid.NewGuid() }, books.Owner);
        return order.Id;
    }
}
