/*
 * A salesman is created and listed as active, and a second salesman whose name differs only in
 * case is refused with ConflictException.
 */
using BranoRel.Application.Features.Salesmen.Commands;
using BranoRel.Application.Features.Salesmen.Queries;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class SalesmenTests(ErpServer server)
{
    [Fact]
    public async Task Salesman_is_created_listed_and_a_second_of_the_same_name_refused()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();

        var salesman = await server.SendAsync(new CreateSalesmanCommand(company.Id, "Rahul Deshmukh", "S01", "9822011111"), owner);

        Assert.Contains(await server.SendAsync(new GetSalesmenQuery(company.Id), owner), s => s.Id == salesman.Id && s.IsActive);
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new CreateSalesmanCommand(company.Id, "rahul deshmukh"), owner));
    }
}
