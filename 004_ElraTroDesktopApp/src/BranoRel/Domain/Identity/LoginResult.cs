/*
 * Holds the access token, optional refresh token and UTC expiry of a login.
 */
namespace BranoRel.Domain.Identity;

public record LoginResult(
    string AccessToken,
    string? RefreshToken,
    DateTimeOffset ExpiresAtUtc);
