/*
 * Tests customer pricing. A price-list matrix holds Retail and Wholesale rates per item, and an
 * assignment gives a customer one slab for a date window. Bills dated inside the window get that
 * slab's rate; otherwise there is no slab, and the rate last billed to the customer is offered
 * instead.
 */
using BranoRel.Application.Features.PriceLists.Commands;
using BranoRel.Application.Features.PriceLists.Dtos;
using BranoRel.Application.Features.PriceLists.Queries;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class PriceListsTests(ErpServer server)
{
    /// <summary>
    /// The assignment runs from 1 April to 30 June, with the end date inclusive. 1 June and 30 June
    /// get the wholesale rate of 90; 1 July and 31 March fall outside the window, so the item has
    /// no rate.
    /// </summary>
    [Theory]
    [InlineData("2025-06-01", true, 90)]
    [InlineData("2025-06-30", true, 90)]
    [InlineData("2025-07-01", false, 0)]
    [InlineData("2025-03-31", false, 0)]
    public async Task Customer_gets_the_rates_of_the_slab_assigned_for_the_bill_date(string billDate, bool hasSlab, decimal rate)
    {
        var books = await SalesBooks.OpenAsync(server);
        var companyId = books.Company.Id;
        var customer = books.Ledgers["Ravi Traders"];

        var list = await server.SendAsync(new SavePriceListMatrixCommand(companyId, null, new SavePriceListMatrixRequest(
            "Dealer rates", null, null, true, ["Retail", "Wholesale"],
            [new(books.ItemId, new() { ["Retail"] = 100m, ["Wholesale"] = 90m })])), books.Owner);
        // The slab is given as "wholesale" while the column is "Wholesale", and the 90 still
        // resolves, so slab names match regardless of case.
        await server.SendAsync(new AssignCustomerPriceListCommand(companyId, null, new AssignCustomerPriceListRequest(
            customer, "wholesale", new DateTime(2025, 4, 1), new DateTime(2025, 6, 30), list.Id)), books.Owner);

        var pricing = await server.SendAsync(new GetCustomerActivePricingQuery(companyId, customer, DateTime.Parse(billDate)), books.Owner);

        Assert.Equal(1, list.ItemCount);
        Assert.Equal(hasSlab, pricing!.HasActiveSlab);
        // GetValueOrDefault yields 0 when the item has no slab rate, which is the expected value
        // in the cases outside the window.
        Assert.Equal(rate, pricing.ItemRates.GetValueOrDefault(books.ItemId));
    }

    [Fact]
    public async Task Customer_is_offered_the_rate_last_billed_to_them()
    {
        var books = await SalesBooks.OpenAsync(server);
        // No customer is named, and the query below finds the 95 under "Ravi Traders", so the sale
        // goes to that ledger.
        await books.SellAsync(3, 95m);

        // No price list is assigned, so there is no slab, but the last billed rate of 95 is
        // offered.
        var pricing = await server.SendAsync(new GetCustomerActivePricingQuery(books.Company.Id, books.Ledgers["Ravi Traders"], new DateTime(2025, 6, 2)), books.Owner);

        Assert.False(pricing!.HasActiveSlab);
        Assert.Equal(95m, pricing.LastBilledRates![books.ItemId]);
    }
}
