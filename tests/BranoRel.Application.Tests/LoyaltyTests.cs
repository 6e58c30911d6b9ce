using BranoRel.Application.Features.Loyalty.Commands;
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
        // Settings are written before the sale, so the accrual made when the sale is saved uses
        // them.
        await server.SendAsync(new UpdateRewardPointsSettingsCommand(companyId, 0.01m, 1m, 0, enabled, basis, 0.1m, null, null), books.Owner);

        var sale = await books.SellAsync(10, 100m);
        // Accrual already ran when the sale was saved, so this call returns false and adds
        // nothing.
        var again = await server.SendAsync(new AccrueRewardPointsCommand(companyId, sale.Id), books.Owner);

        var earned = await server.QueryAsync(db => db.RewardPointTransactions
            .Where(t => t.SourceVoucherId == sale.Id).ToListAsync());
        Assert.False(again);
        // A second accrual would double the sum. When disabled, the sum must stay at 0.
        Assert.Equal(points, earned.Sum(t => t.Points));
        Assert.All(earned, t =>
        {
            Assert.Equal(RewardPointTransactionType.Accrual, t.TransactionType);
            Assert.Equal(books.Ledgers["Ravi Traders"], t.LedgerId);
        });
    }
}
