/*
 * Checks reward-point accrual on sales against the shared ErpServer: points are earned when a sale
 * is posted, a second accrual request adds nothing, and a backfill picks up a POS invoice posted
 * before points were enabled. SalesBooks supplies a company with a stock item and the Ravi Traders
 * customer, and each test reads the resulting RewardPointTransactions rows back from the database.
 */
using BranoRel.Application.Features.Loyalty.Commands;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class LoyaltyTests(ErpServer server)
{
    [Theory]
    [InlineData(true, PointCalculationBasis.SaleValue, 11)]     // floor(1,180 x 0.01)
    [InlineData(true, PointCalculationBasis.GrossProfit, 100)]  // no stock bought in: costed at nil, 1,000 x 0.1
    [InlineData(false, PointCalculationBasis.SaleValue, 0)]
    public async Task Sale_to_a_customer_earns_reward_points_once(bool enabled, PointCalculationBasis basis, int points)
    {
        var books = await SalesBooks.OpenAsync(server);
        var companyId = books.Company.Id;
        // The theory data's inline comments show 0.01 as the rate applied to sale value and 0.1 as
        // the rate applied to gross profit; enabled and basis come from each theory row.
        await server.SendAsync(new UpdateRewardPointsSettingsCommand(companyId, 0.01m, 1m, 0, enabled, basis, 0.1m, null, null), books.Owner);

        // 10 units at 100 is 1,000 before tax and 1,180 with 18% GST, the figures the expected
        // points are derived from.
        var sale = await books.SellAsync(10, 100m);
        // Posting the sale has already accrued its points, so this explicit accrual must report
        // false instead of adding a second set.
        var again = await server.SendAsync(new AccrueRewardPointsCommand(companyId, sale.Id), books.Owner);

        var earned = await server.QueryAsync(db => db.RewardPointTransactions
            .Where(t => t.SourceVoucherId == sale.Id).ToListAsync());
        Assert.False(again);
        Assert.Equal(points, earned.Sum(t => t.Points));
        // With points disabled there are no rows, so this check passes on an empty list and the
        // zero sum above carries the assertion.
        Assert.All(earned, t =>
        {
            Assert.Equal(RewardPointTransactionType.Accrual, t.TransactionType);
            Assert.Equal(books.Ledgers["Ravi Traders"], t.LedgerId);
        });
    }

    [Fact]
    public async Task Backfill_accrues_a_pos_invoice_posted_while_reward_points_were_off()
    {
        var books = await SalesBooks.OpenAsync(server);
        var companyId = books.Company.Id;
        // The random prefix keeps this voucher type's numbering apart from other tests on the
        // shared server.
        var pos = await server.SendAsync(new CreateVoucherTypeCommand(companyId, "POS Invoice", VoucherCategory.PosInvoice,
            Prefix: "POS" + Guid.NewGuid().ToString("N")[..6] + "-"), books.Owner);
        // The with expression copies the standard sale command and only swaps in the POS voucher
        // type; settings are still off when it posts, so nothing accrues yet.
        var bill = await server.SendAsync(books.SaleCommand(10, 100m) with { VoucherTypeId = pos.Id }, books.Owner);
        await server.SendAsync(new UpdateRewardPointsSettingsCommand(companyId, 0.01m, 1m, 0, true, PointCalculationBasis.SaleValue, 0.1m, null, null), books.Owner);

        var result = await server.SendAsync(new BackfillRewardPointsCommand(companyId), books.Owner);

        var earned = await server.QueryAsync(db => db.RewardPointTransactions
            .Where(t => t.SourceVoucherId == bill.Id).SumAsync(t => t.Points));
        // Record equality compares all four values of the backfill result at once.
        Assert.Equal(new BackfillRewardPointsResultDto(true, 1, 1, 0), result);
        Assert.Equal(11, earned); // floor(1,180 x 0.01)
    }
}
