/*
 * Builds the infrastructure container from in-memory JWT settings with bearer authentication on,
 * then issues token pairs through ITokenService. The access token is validated with the same
 * TokenValidationParameters the bearer scheme was given. The tests cover the claims and expiry the
 * token carries, refusal of a token signed with another key, and how refresh tokens are generated
 * and hashed.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Infrastructure.DependencyInjection;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;

namespace BranoRel.Infrastructure.Tests;

public class TokenServiceTests
{
    /// <summary>The container as the desktop host wires it, with the Jwt settings the host sets.</summary>
    private static ServiceProvider Services(string signingKey) => new ServiceCollection()
        .AddLogging()
        .AddInfrastructure(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Jwt:SigningKey"] = signingKey,
            ["Jwt:Issuer"] = "ElraTro.Desktop",
            ["Jwt:Audience"] = "ElraTro.Desktop",
            ["Jwt:AccessTokenExpirationMinutes"] = "15",
            ["Jwt:RefreshTokenExpirationDays"] = "30",
        }).Build(), addJwtAuthentication: true)
        .BuildServiceProvider();

    /// <summary>
    /// The permission and report-key lists passed here are the values the first test reads back
    /// from the validated token.
    /// </summary>
    private static TokenPair Issue(ServiceProvider sp) => sp.GetRequiredService<ITokenService>().GenerateTokenPair(
        Guid.NewGuid(), "owner@example.test", new[] { "Vouchers.Create", "Reports.View" }, null,
        new[] { Guid.NewGuid() }, hasAllCompanyAccess: false, "tests", "127.0.0.1", new[] { "business-dashboard" });

    /// <summary>
    /// Reads the bearer scheme's named options from the monitor, so validation uses exactly the
    /// parameters AddInfrastructure configured rather than ones rebuilt in the test.
    /// </summary>
    private static Task<Microsoft.IdentityModel.Tokens.TokenValidationResult> ValidateAsync(ServiceProvider sp, string token) =>
        new JsonWebTokenHandler().ValidateTokenAsync(token,
            sp.GetRequiredService<IOptionsMonitor<JwtBearerOptions>>().Get(JwtBearerDefaults.AuthenticationScheme).TokenValidationParameters);

    [Fact]
    public async Task Access_token_validates_against_the_jwt_settings_and_carries_the_claims()
    {
        using var sp = Services(new string('k', 88));
        var pair = Issue(sp);

        var result = await ValidateAsync(sp, pair.AccessToken);

        Assert.True(result.IsValid, result.Exception?.Message);
        Assert.Equal(new[] { "Vouchers.Create", "Reports.View" }, result.ClaimsIdentity.FindAll("permission").Select(c => c.Value));
        Assert.True(result.ClaimsIdentity.HasClaim("reportKey", "business-dashboard"));
        // With AccessTokenExpirationMinutes set to 15, expiry must land between 14 and 16 minutes
        // from now, which leaves room for the time between issuing and asserting.
        Assert.InRange(pair.AccessTokenExpiresAtUtc, DateTimeOffset.UtcNow.AddMinutes(14), DateTimeOffset.UtcNow.AddMinutes(16));
    }

    [Fact]
    public async Task Token_signed_with_another_key_is_refused()
    {
        // The two containers differ only in the signing key, so the refusal comes from the
        // signature check and not from issuer or audience.
        using var issuer = Services(new string('a', 88));
        using var validator = Services(new string('b', 88));

        var result = await ValidateAsync(validator, Issue(issuer).AccessToken);

        Assert.False(result.IsValid);
    }

    [Fact]
    public void Refresh_tokens_are_random_and_stored_only_as_a_stable_hash()
    {
        using var sp = Services(new string('k', 88));
        var tokens = sp.GetRequiredService<ITokenService>();
        var first = Issue(sp).RefreshToken;
        var second = Issue(sp).RefreshToken;

        // Two pairs must get different refresh tokens, and hashing must be deterministic. The hash
        // must not be the token itself, and different tokens must hash differently.
        Assert.NotEqual(first, second);
        Assert.Equal(tokens.HashToken(first), tokens.HashToken(first));
        Assert.NotEqual(first, tokens.HashToken(first));
        Assert.NotEqual(tokens.HashToken(first), tokens.HashToken(second));
    }
}
