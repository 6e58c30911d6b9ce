/*
 * Signs in as the seeded owner and checks that both tokens come back with the forced password
 * reset set. It then checks that a wrong password is refused with UnauthorizedAccessException.
 */
using BranoRel.Application.Features.Auth.Commands;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class AuthTests(ErpServer server)
{
    [Fact]
    public async Task Seeded_owner_signs_in_with_the_first_password_and_not_with_a_wrong_one()
    {
        var result = await server.SendAsync(new LoginCommand(ErpServer.OwnerEmail, ErpServer.OwnerPassword, "tests"));

        Assert.False(string.IsNullOrEmpty(result.AccessToken));
        Assert.False(string.IsNullOrEmpty(result.RefreshToken));
        Assert.True(result.MustResetPassword);
        var user = await server.PrincipalAsync(result.AccessToken);
        // The access token's "sub" claim must equal the returned user id, which ties the token to
        // the signed-in user.
        Assert.Equal(result.UserId.ToString(), user.FindFirst("sub")?.Value);

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            server.SendAsync(new LoginCommand(ErpServer.OwnerEmail, "not-the-password", "tests")));
    }
}
