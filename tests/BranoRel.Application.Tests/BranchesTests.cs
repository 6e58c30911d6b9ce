using BranoRel.Application.Features.Branches.Commands;
using BranoRel.Application.Features.Branches.Queries;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class BranchesTests(ErpServer server)
{
    [Fact]
    public async Task Head_office_and_a_branch_are_registered_and_a_branch_code_is_used_once()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();

        await server.SendAsync(new CreateBranchCommand(company.Id, "HO", "Head Office", City: "Pune", IsHeadquarters: true), owner);
        // The branch code is trimmed and upper-cased, so " nsk " is stored and returned as NSK.
        var nashik = await server.SendAsync(new CreateBranchCommand(company.Id, " nsk ", "Nashik Depot", City: "Nashik"), owner);

        Assert.Equal("NSK", nashik.BranchCode);
        Assert.Equal(["HO", "NSK"], (await server.SendAsync(new GetBranchesQuery(company.Id), owner)).Select(b => b.BranchCode).Order());
        // Reusing NSK in the same company is refused as a conflict, whatever the other fields say.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new CreateBranchCommand(company.Id, "NSK", "Nashik 2"), owner));
    }
}
