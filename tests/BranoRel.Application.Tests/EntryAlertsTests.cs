/*
 * Checks one proposed sale line against entry alerts, after a single earlier sale of the item to
 * the same customer at 100, with the overdue-bills alert turned off.
 */
using BranoRel.Application.Features.EntryAlerts;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class EntryAlertsTests(ErpServer server)
{
    [Theory]
    [InlineData(70, 0, "SaleBelowCost,SaleRateChange")]   // under the purchase rate of 80, 30% down on the last bill
    [InlineData(102, 0, "")]                               // 2% up: under the 5% alert level
    [InlineData(100, 12, "SaleHighDiscount")]              // 88 after discount still covers the cost
    public async Task Sale_line_is_checked_against_cost_the_customers_last_rate_and_the_discount_level(decimal rate, decimal discount, string codes)
    {
        var books = await SalesBooks.OpenAsync(server);
        // This sale at 100 becomes the customer's last rate, which the rate-change alert compares
        // against.
        await books.SellAsync(1, 100m);
        await server.SendAsync(new SetEntryAlertSettingsCommand(books.Company.Id,
            new EntryAlertSettings { SaleBelowCost = true, SaleRateChange = true, SaleHighDiscount = true, SaleOverdueBills = false }), books.Owner);

        // The line is 2 units of the item, sold to the same customer ledger as the earlier sale.
        var result = await server.SendAsync(new CheckEntryAlertsQuery(books.Company.Id, "Sales", books.Ledgers["Ravi Traders"],
            new DateOnly(2025, 6, 2), null, 0m, [new EntryAlertLine(books.ItemId, 2, rate, discount)]), books.Owner);

        // Codes are joined in the order they come back, so each expected string also fixes that
        // order; no alerts joins to an empty string.
        Assert.Equal(codes, string.Join(",", result.Alerts.Select(a => a.Code)));
    }
}
