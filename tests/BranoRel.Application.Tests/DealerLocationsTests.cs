/*
 * Pins a dealer's GPS position and saves a dispatch hub, then checks that the map counts dealers
 * with and without a position and lists the hub. It also checks the filter down to dealers still
 * missing one. A second test covers an out-of-range latitude and a hub name that differs only in
 * case.
 */
using BranoRel.Application.Features.DealerLocations;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class DealerLocationsTests(ErpServer server)
{
    [Fact]
    public async Task Dealer_pinned_on_the_map_is_counted_located_with_the_hub_beside_it()
    {
        var books = await SalesBooks.OpenAsync(server);
        var companyId = books.Company.Id;

        // A latitude given to 8 places comes back as 18.520430, so it is stored rounded to six
        // decimals.
        var pinned = await server.SendAsync(new UpdateDealerGpsCommand(companyId, books.Ledgers["Ravi Traders"],
            new UpdateDealerGpsRequest(18.52043012m, 73.856743m, 15)), books.Owner);
        // A null id creates a new location, and the padded name is trimmed on save.
        var hub = await server.SendAsync(new SaveDispatchLocationCommand(companyId, null,
            new SaveDispatchLocationRequest(" Pune Hub ", "Warehouse", "Hadapsar", 18.5m, 73.9m, null, null)), books.Owner);
        var map = await server.SendAsync(new GetDealerMapQuery(companyId), books.Owner);
        var missing = await server.SendAsync(new GetDealerMapQuery(companyId, Missing: true), books.Owner);

        Assert.Equal((18.520430m, 73.856743m, 15), (pinned.Latitude, pinned.Longitude, pinned.AccuracyMetres));
        Assert.Equal("Pune Hub", hub.Name);
        // One dealer is pinned and one is not.
        Assert.Equal((1, 1), (map.WithGps, map.Missing));
        // Dealers are listed by name in alphabetical order.
        Assert.Equal(["Asha Stores", "Ravi Traders"], map.Dealers.Select(d => d.Name));
        Assert.Equal(hub.Id, Assert.Single(map.Locations).Id);
        Assert.Equal("Asha Stores", Assert.Single(missing.Dealers).Name);
    }

    [Fact]
    public async Task Pin_out_of_range_or_a_second_hub_of_the_same_name_is_refused()
    {
        var books = await SalesBooks.OpenAsync(server);
        var companyId = books.Company.Id;
        await server.SendAsync(new SaveDispatchLocationCommand(companyId, null,
            new SaveDispatchLocationRequest("Pune Hub", "Warehouse", "Hadapsar", null, null, null, null)), books.Owner);

        // 91 lies outside the −90 to 90 latitude range, so validation fails with the message
        // asserted below under "Latitude".
        var bad = await Assert.ThrowsAsync<ValidationAppException>(() => server.SendAsync(new UpdateDealerGpsCommand(companyId,
            books.Ledgers["Ravi Traders"], new UpdateDealerGpsRequest(91m, 73m, null)), books.Owner));
        // "PUNE HUB" differs from the saved hub only in case, so the second hub is a conflict.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new SaveDispatchLocationCommand(companyId, null,
            new SaveDispatchLocationRequest("PUNE HUB", "Office", "Camp", null, null, null, null)), books.Owner));

        Assert.Equal("Latitude must be between -90 and 90.", Assert.Single(bad.Errors["Latitude"]));
    }
}
