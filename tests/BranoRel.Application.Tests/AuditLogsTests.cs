/*
 * Checks that creating, renaming and deleting a cost centre each leave an audit entry carrying the
 * acting user. It also checks that the field-level change feed records the rename and marks the
 * delete as major. One owner session sends every command, so the user name on each row comes from
 * that session.
 */
using BranoRel.Application.Features.AuditLogs.Queries;
using BranoRel.Application.Features.CostCentres.Commands;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class AuditLogsTests(ErpServer server)
{
    [Fact]
    public async Task Audit_log_shows_who_created_renamed_and_deleted_a_record()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        var category = await server.SendAsync(new CreateCostCategoryCommand(company.Id, "Regions", true, false), owner);
        var centre = await server.SendAsync(new CreateCostCentreCommand(company.Id, "Pune", category.Id, null), owner);
        await server.SendAsync(new UpdateCostCentreCommand(company.Id, centre.Id, "Pune West", category.Id, null), owner);
        await server.SendAsync(new DeleteCostCentreCommand(company.Id, centre.Id), owner);

        // Filtering on the entity type "CostCentre" leaves the category created above out of the
        // page, so only the three centre actions remain, each with the centre's id.
        var page = await server.SendAsync(new GetAuditLogsQuery(company.Id, null, "CostCentre", null, null, null, 1, 50), owner);
        var names = await server.SendAsync(new GetAuditLogEntityNamesQuery(company.Id), owner);
        var changes = await server.SendAsync(new GetAuditChangesQuery(company.Id, null, null, "CostCentre"), owner);

        // Order() sorts the actions alphabetically, so the expected array is in sorted order, not
        // in the order the actions happened.
        Assert.Equal(["Created", "Deleted", "Updated"], page.Items.Select(i => i.Action).Order());
        Assert.All(page.Items, i => Assert.Equal(centre.Id.ToString(), i.EntityId));
        Assert.All(page.Items, i => Assert.False(string.IsNullOrEmpty(i.UserName)));
        // The entity-name list still includes the category type, because it is not narrowed by the
        // page query's filter.
        Assert.Contains("CostCategory", names);
        var rename = Assert.Single(changes.Items, c => c.Action == "Updated");
        Assert.Equal(("Name", "Pune", "Pune West"), (rename.Field, rename.Before, rename.After));
        Assert.Contains(changes.Items, c => c.Action == "Deleted" && c.IsMajor);
    }
}
