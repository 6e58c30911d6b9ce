/*
 * Checks branch registration and per-user branch access by sending the Branches, Roles and Users
 * commands through the shared ErpServer as the owner or as a signed-in manager. Each test creates
 * its own company and uses unique role names and email addresses, so tests in the collection do
 * not clash.
 */
using BranoRel.Application.Features.Branches.Commands;
using BranoRel.Application.Features.Branches.Queries;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.Roles.Commands;
using BranoRel.Application.Features.Users.Commands;
using BranoRel.Shared.Constants;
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
        // The code " nsk " is sent with spaces and in lower case; the assert below shows it is
        // stored trimmed and upper-cased as NSK.
        var nashik = await server.SendAsync(new CreateBranchCommand(company.Id, " nsk ", "Nashik Depot", City: "Nashik"), owner);

        Assert.Equal("NSK", nashik.BranchCode);
        // Sorting the codes means the assert does not depend on the order in which the query
        // returns branches.
        Assert.Equal(["HO", "NSK"], (await server.SendAsync(new GetBranchesQuery(company.Id), owner)).Select(b => b.BranchCode).Order());
        // The normalized NSK code is already taken in this company, so a second branch with that
        // code is a conflict.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new CreateBranchCommand(company.Id, "NSK", "Nashik 2"), owner));
    }

    [Fact]
    public async Task Branch_manager_setting_a_users_branches_keeps_the_users_other_branch()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        var pune = await server.SendAsync(new CreateBranchCommand(company.Id, "PUN", "Pune"), owner);
        var nashik = await server.SendAsync(new CreateBranchCommand(company.Id, "NSK", "Nashik"), owner);
        var role = await server.SendAsync(new CreateRoleCommand("Branch Manager " + Guid.NewGuid().ToString("N")[..6], "", [Permissions.All.First()]), owner);
        var managerEmail = $"manager.{Guid.NewGuid():N}@example.com";
        var manager = await server.SendAsync(new CreateUserCommand("Pune Manager", managerEmail, "Manager@12345", [role.Id], [company.Id]), owner);
        var clerk = await server.SendAsync(new CreateUserCommand("Both Clerk", $"clerk.{Guid.NewGuid():N}@example.com", "Clerk@12345", [role.Id], [company.Id]), owner);
        await server.SendAsync(new SetUserBranchAccessCommand(company.Id, manager.Id, [pune.Id]), owner);
        await server.SendAsync(new SetUserBranchAccessCommand(company.Id, clerk.Id, [pune.Id, nashik.Id]), owner);

        // Signed in as the manager, who holds Pune only, the manager sets the clerk's branches to
        // Pune alone. The assert then shows that the clerk's Nashik access, which lies outside the
        // manager's branches, is kept.
        await server.SendAsync(new SetUserBranchAccessCommand(company.Id, clerk.Id, [pune.Id]), await server.SignInAsync(managerEmail, "Manager@12345"));

        var access = await server.SendAsync(new GetUserBranchAccessQuery(company.Id), owner);
        Assert.Equal(new[] { pune.Id, nashik.Id }.Order(), access.Single(a => a.UserId == clerk.Id).BranchIds.Order());
    }
}
