/*
 * Builds a cost category with a top-level centre and a sub-centre under it, then checks the
 * listing and the names resolved on the created centre. It also checks the refusals: duplicate
 * category and centre names ignoring case, a centre made its own parent or moved under its
 * sub-centre, and deleting a centre that still has a child. Deleting the child first then lets the
 * parent go.
 */
using BranoRel.Application.Features.CostCentres.Commands;
using BranoRel.Application.Features.CostCentres.Queries;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class CostCentresTests(ErpServer server)
{
    [Fact]
    public async Task Cost_centres_are_created_under_a_category_and_parent_and_listed()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();

        var category = await server.SendAsync(new CreateCostCategoryCommand(company.Id, "Regions", true, false), owner);
        var west = await server.SendAsync(new CreateCostCentreCommand(company.Id, "West", category.Id, null), owner);
        var pune = await server.SendAsync(new CreateCostCentreCommand(company.Id, "Pune", category.Id, west.Id), owner);
        var list = await server.SendAsync(new GetCostCentresQuery(company.Id), owner);

        // The returned centre carries the resolved names of its category and parent, not only
        // their ids.
        Assert.Equal(("Regions", "West"), (pune.CostCategoryName, pune.ParentCostCentreName));
        // Both the top-level centre and its sub-centre appear in the list.
        Assert.Equal(2, list.Count);
    }

    [Fact]
    public async Task Duplicate_names_self_parenting_and_deleting_a_parent_are_refused()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        var category = await server.SendAsync(new CreateCostCategoryCommand(company.Id, "Regions", true, false), owner);
        var west = await server.SendAsync(new CreateCostCentreCommand(company.Id, "West", category.Id, null), owner);
        var pune = await server.SendAsync(new CreateCostCentreCommand(company.Id, "Pune", category.Id, west.Id), owner);

        // "regions" and "PUNE" differ from existing names only in case, so both are conflicts.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new CreateCostCategoryCommand(company.Id, "regions", true, false), owner));
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new CreateCostCentreCommand(company.Id, "PUNE", category.Id, null), owner));
        // Making the centre its own parent is refused.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new UpdateCostCentreCommand(company.Id, west.Id, "West", category.Id, west.Id), owner));
        // The centre still has a sub-centre under it, so deleting it conflicts until that child is
        // deleted below.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new DeleteCostCentreCommand(company.Id, west.Id), owner));

        await server.SendAsync(new DeleteCostCentreCommand(company.Id, pune.Id), owner);
        await server.SendAsync(new DeleteCostCentreCommand(company.Id, west.Id), owner);
        Assert.Empty(await server.SendAsync(new GetCostCentresQuery(company.Id), owner));
    }

    [Fact]
    public async Task Centre_cannot_be_moved_under_its_own_sub_centre()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        var category = await server.SendAsync(new CreateCostCategoryCommand(company.Id, "Regions", true, false), owner);
        var west = await server.SendAsync(new CreateCostCentreCommand(company.Id, "West", category.Id, null), owner);
        var pune = await server.SendAsync(new CreateCostCentreCommand(company.Id, "Pune", category.Id, west.Id), owner);

        // The sub-centre is a child of the centre, so making it the centre's parent would form a
        // loop, and the update is refused.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new UpdateCostCentreCommand(company.Id, west.Id, "West", category.Id, pune.Id), owner));
    }
}
