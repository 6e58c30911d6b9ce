/*
 * Integration tests of roles and users that send commands and queries through the shared server's
 * SendAsync, each acting as a given signed-in principal. Each test gets the owner principal first
 * and acts as it. Role names carry a random six-character tag so they do not collide on the shared
 * server. One collision is deliberate: the conflict test expects a name clash. The tests cover a
 * user restricted to one company, permissions inherited from a base role that has a deny rule,
 * name conflicts that ignore case and a trailing space, and validation of permission keys.
 */
using BranoRel.Application.Features.Ledgers.Queries;
using BranoRel.Application.Features.Roles.Commands;
using BranoRel.Application.Features.Users.Commands;
using BranoRel.Application.Features.Users.Queries;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Exceptions;
using BranoRel.Shared.Pagination;

namespace BranoRel.Application.Tests;

/// <summary>
/// Every test class in this collection shares one ErpServer instance, so roles, users and companies
/// made here stay on it for the other tests.
/// </summary>
[Collection(ErpServer.Collection)]
public class UsersTests(ErpServer server)
{
    [Fact]
    public async Task User_created_with_a_new_role_signs_in_to_its_company_only()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        // The tag keeps the role name unique across tests and runs. The role holds only the first
        // key of Permissions.All.
        var role = await server.SendAsync(new CreateRoleCommand("Counter Clerk " + Guid.NewGuid().ToString("N")[..6], "Billing counter",
            [Permissions.All.First()]), owner);

        var email = $"clerk.{Guid.NewGuid():N}@example.com";
        // The user is created with exactly one role and one company, which the two Assert.Single
        // checks below depend on.
        var user = await server.SendAsync(new CreateUserCommand("Asha Clerk", email, "Clerk@12345", [role.Id], [company.Id]), owner);

        Assert.Equal(role.Id, Assert.Single(user.Roles).RoleId);
        Assert.Equal(company.Id, Assert.Single(user.CompanyAccess).CompanyId);
        Assert.Contains(await server.SendAsync(new GetUsersQuery(), owner), u => u.Id == user.Id);

        // Signing in with the password set at creation gives a principal whose sub claim is the
        // user id and whose companyAccess claims include the granted company.
        var clerk = await server.SignInAsync(email, "Clerk@12345");
        Assert.Equal(user.Id.ToString(), clerk.FindFirst("sub")?.Value);
        Assert.Contains(clerk.FindAll("companyAccess"), c => c.Value == company.Id.ToString());

        // This company is created after the user, so it is not in the user's access list. Reading
        // its ledgers as the clerk must throw ForbiddenException.
        var otherCompany = await server.CreateCompanyAsync();
        await Assert.ThrowsAsync<ForbiddenException>(() =>
            server.SendAsync(new GetLedgersQuery(otherCompany.Id, new PaginationRequest()), clerk));
    }

    [Fact]
    public async Task Role_granted_view_and_modify_over_a_base_role_denied_viewing_may_view()
    {
        var owner = await server.OwnerAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        // The base role holds Ledgers.View but denies viewing Masters.Accounts.
        var denied = await server.SendAsync(new CreateRoleCommand("No Accounts " + tag, "", ["Ledgers.View"],
            SecurityRules: [new(SecurityRuleType.Deny, SecurityAccessType.View, "Masters.Accounts", "")]), owner);

        // The editor inherits from the denied role through BaseRoleId and grants ViewAndModify on
        // the same object. The check below only asks that the inherited Ledgers.View survives into
        // the effective keys.
        var editor = await server.SendAsync(new CreateRoleCommand("Accounts Editor " + tag, "", [], BaseRoleId: denied.Id,
            SecurityRules: [new(SecurityRuleType.Grant, SecurityAccessType.ViewAndModify, "Masters.Accounts", "")]), owner);

        Assert.Contains("Ledgers.View", editor.EffectivePermissionKeys);
    }

    [Fact]
    public async Task A_taken_role_name_with_a_trailing_space_is_refused_as_a_conflict_on_create_and_rename()
    {
        var owner = await server.OwnerAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        await server.SendAsync(new CreateRoleCommand("Cashier " + tag, "", []), owner);
        var clerk = await server.SendAsync(new CreateRoleCommand("Clerk " + tag, "", []), owner);

        // Lowercase plus a trailing space still clashes with the existing Cashier role, so the
        // name comparison ignores both.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(
            new CreateRoleCommand("cashier " + tag + " ", "", []), owner));

        // The same rule holds when the Clerk role is renamed to that name.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(
            new UpdateRoleCommand(clerk.Id, "cashier " + tag + " ", "", []), owner));
    }

    [Fact]
    public async Task Role_with_an_unknown_permission_key_is_refused()
    {
        var owner = await server.OwnerAsync();
        var ex = await Assert.ThrowsAsync<FluentValidation.ValidationException>(() => server.SendAsync(
            new CreateRoleCommand("Odd Role", "", ["No.Such.Permission"]), owner));

        // StartsWith, not equality, so the check also matches indexed property names such as
        // PermissionKeys[0].
        Assert.Contains(ex.Errors, e => e.PropertyName.StartsWith(nameof(CreateRoleCommand.PermissionKeys)));
    }
}
