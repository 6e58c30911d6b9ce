/*
 * A sales route is saved with a salesman, customers are assigned to it, and routes must be unique
 * by name and by code within a company. Both are checked through the commands and the route
 * queries.
 */
using BranoRel.Application.Features.Routes;
using BranoRel.Application.Features.Salesmen.Commands;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class RoutesTests(ErpServer server)
{
    [Fact]
    public async Task Route_is_saved_with_its_salesman_and_customers_are_put_on_it()
    {
        var books = await SalesBooks.OpenAsync(server);
        var companyId = books.Company.Id;
        var salesman = await server.SendAsync(new CreateSalesmanCommand(companyId, "Rahul"), books.Owner);

        // The code " pe1 " comes back as "PE1": it is trimmed and upper-cased on save.
        var route = await server.SendAsync(new SaveSalesRouteCommand(companyId, null,
            new SaveSalesRouteRequest("Pune East", " pe1 ", "Hadapsar", "Mon,Thu", salesman.Id, null)), books.Owner);
        // Ravi Traders is sent twice. The result reports 2 rather than 3, and only two customers
        // end up on the route.
        var assigned = await server.SendAsync(new AssignRouteCustomersCommand(companyId,
            new AssignRouteCustomersRequest(route.Id, [books.Ledgers["Ravi Traders"], books.Ledgers["Ravi Traders"], books.Ledgers["Asha Stores"]])), books.Owner);

        var onRoute = await server.SendAsync(new GetRouteCustomersQuery(companyId, route.Id), books.Owner);
        var listed = Assert.Single(await server.SendAsync(new GetSalesRoutesQuery(companyId), books.Owner));
        Assert.Equal(("PE1", "Rahul"), (route.Code, route.SalesmanName));
        Assert.Equal(new AssignRouteCustomersResultDto(2, 0), assigned);
        // Order() sorts the names, so the assertion does not depend on the order the query
        // returns.
        Assert.Equal(["Asha Stores", "Ravi Traders"], onRoute.Select(c => c.Name).Order());
        Assert.Equal(2, listed.CustomerCount);
    }

    [Fact]
    public async Task Second_route_with_the_same_name_or_code_is_refused()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        await server.SendAsync(new SaveSalesRouteCommand(company.Id, null, new SaveSalesRouteRequest("Pune East", "PE1", "", "", null, null)), owner);

        // Names are compared without case: "PUNE EAST" clashes with "Pune East".
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new SaveSalesRouteCommand(company.Id, null,
            new SaveSalesRouteRequest("PUNE EAST", "PE2", "", "", null, null)), owner));
        // Codes are compared the same way: "pe1" clashes with the saved "PE1".
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new SaveSalesRouteCommand(company.Id, null,
            new SaveSalesRouteRequest("Pune West", "pe1", "", "", null, null)), owner));
    }
}
