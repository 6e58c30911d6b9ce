using System.Security.Cryptography;
using System.Text;

namespace BranoRel.Api;

/// <summary>
/// The <c>k</c> token of a public document link: <c>&lt;expiry unix seconds&gt;.&lt;signature&gt;</c>, the
/// signature being HMAC-SHA256 (base64url) over purpose, resource id and expiry, keyed with
/// <c>PublicLinks:SigningKey</c> (else the host's <c>Jwt:SigningKey</c>). A token for one purpose or id
/// never opens another.
/// </summary>
public static class PublicLinkTokens
{
    /// <summary>The expiry the token carries when its signature holds for this purpose and id; otherwise null.</summary>
    public static DateTimeOffset? Verify(IConfiguration configuration, string purpose, Guid id, string? token, DateTimeOffset now)
    {
        var key = configuration["PublicLinks:SigningKey"] ?? configuration["Jwt:SigningKey"];
        if (string.IsNullOrEmpty(key) || string.IsNullOrWhiteSpace(token)) return null;

        var dot = token.IndexOf('.');
        if (dot <= 0 || !long.TryParse(token[..dot], out var expiresUnix)) return null;

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        var expected = Base64Url(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{purpose}|{id:N}|{expiresUnix}")));
        var given = token[(dot + 1)..];
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(given)))
            return null;

        return DateTimeOffset.FromUnixTimeSeconds(expiresUnix);
    }

    /// <summary>A verified token opens the link until it expires.</summary>
    public static bool Allows(DateTimeOffset? verifiedExpiry, DateTimeOffset now) =>
        verifiedExpiry is { } expires && expires > now;

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
