/*
 * Checks the support access window. The owner opens it for a number of hours and receives a
 * one-time password, and the seeded support account can sign in with it until the owner closes the
 * window. Support can neither open a window itself nor give anyone the owner role. The tests share
 * the collection's server, so each one that opens access also closes it.
 */
using BranoRel.Application.Features.SupportAccess;
using BranoRel.Application.Features.Users.Commands;
using BranoRel.Persistence.Seed;
using BranoRel.Shared.Constants;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class SupportAccessTests(ErpServer server)
{
    [Fact]
    public async Task Owner_opens_support_access_support_signs_in_with_the_one_time_password_until_closed()
    {
        var owner = await server.OwnerAsync();

        // Opens access for 2 hours, and the grant carries the one-time password.
        var grant = await server.SendAsync(new OpenSupportAccessCommand(2), owner);
        var status = await server.SendAsync(new GetSupportAccessQuery(), owner);
        // Support signs in with the seeded support email and the password from the grant.
        var support = await server.SignInAsync(DbInitializer.SupportEmail, grant.OneTimePassword);
        // Support cannot open access itself, even while signed in through an open window.
        await Assert.ThrowsAsync<ForbiddenException>(() => server.SendAsync(new OpenSupportAccessCommand(24), support));
        var closed = await server.SendAsync(new CloseSupportAccessCommand(), owner);

        Assert.True(status.IsOpen);
        // The one-time password is 19 characters long.
        Assert.Equal(19, grant.OneTimePassword.Length);
        Assert.False(closed.IsOpen);
        // Once access is closed, the same password no longer signs in.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => server.SignInAsync(DbInitializer.SupportEmail, grant.OneTimePassword));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(25)]
    public async Task Support_access_is_opened_for_1_to_24_hours_only(int hours)
    {
        var owner = await server.OwnerAsync();
        // Hours outside 1 to 24 fail validation on the Hours field; 0 and 25 are the values just
        // outside that range.
        var ex = await Assert.ThrowsAsync<ValidationAppException>(() => server.SendAsync(new OpenSupportAccessCommand(hours), owner));
        Assert.Contains("Hours", ex.Errors.Keys);
    }

    [Fact]
    public async Task Support_cannot_give_a_user_the_owner_role()
    {
        var owner = await server.OwnerAsync();
        var grant = await server.SendAsync(new OpenSupportAccessCommand(1), owner);
        var support = await server.SignInAsync(DbInitializer.SupportEmail, grant.OneTimePassword);
        var ownerRole = await server.QueryAsync(db => db.Roles.FirstAsync(r => r.Name == SystemRoles.Owner));

        try
        {
            // Support may not create a user who holds the owner role.
            await Assert.ThrowsAsync<ForbiddenException>(() => server.SendAsync(
                new CreateUserCommand("New Owner", $"owner.{Guid.NewGuid():N}@example.com", "Owner@12345", [ownerRole.Id], []), support));
        }
        finally
        {
            // Closes access even when the assertion fails, so later tests on the shared server
            // start with it closed.
            await server.SendAsync(new CloseSupportAccessCommand(), owner);
        }
    }
}
