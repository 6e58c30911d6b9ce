/*
 * Holds the access token, the refresh token and the expiry time, and raises TokenChanged for
 * listeners.
 */
namespace ElraTro.Desktop.Client;

public interface ITokenStore
{
    string? AccessToken { get; set; }
    string? RefreshToken { get; set; }
    DateTimeOffset? ExpiresAtUtc { get; set; }
    bool HasValidToken { get; }
    void Clear();
    event Action TokenChanged;
}
