using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Infrastructure.Options;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace BranoRel.Infrastructure.Identity;

/// <summary>
/// Issues HMAC-SHA256 signed JWT access tokens from the <c>Jwt</c> settings, carrying the claims
/// <see cref="BranoRel.Infrastructure.Services.CurrentUserService"/> reads, and random refresh tokens
/// of which only the SHA-256 hash is stored.
/// </summary>
public class TokenService : ITokenService
{
    private readonly JwtOptions _options;

    public TokenService(IOptions<JwtOptions> options) => _options = options.Value;

    /// <summary>The signing key as the validation side builds it from the same setting.</summary>
    public static SymmetricSecurityKey SigningKey(JwtOptions options) =>
        new(Encoding.UTF8.GetBytes(options.SigningKey));

    public TokenPair GenerateTokenPair(Guid userId, string email, IEnumerable<string> permissions, Guid? companyId,
        IEnumerable<Guid> accessibleCompanyIds, bool hasAllCompanyAccess, string deviceInfo, string ipAddress,
        IEnumerable<string>? allowedReportKeys = null)
    {
        var claims = new List<Claim>
        {
            new(JwtRegisteredClaimNames.Sub, userId.ToString()),
            new(JwtRegisteredClaimNames.Email, email),
            new(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
            new("allCompanyAccess", hasAllCompanyAccess ? "true" : "false"),
        };
        if (companyId is { } id) claims.Add(new Claim("companyId", id.ToString()));
        claims.AddRange(permissions.Select(p => new Claim("permission", p)));
        claims.AddRange(accessibleCompanyIds.Select(c => new Claim("companyAccess", c.ToString())));
        // No list means every report (the owner): the API reads that as the admin key "*".
        claims.AddRange((allowedReportKeys ?? ["*"]).Select(k => new Claim("reportKey", k)));

        var expires = DateTimeOffset.UtcNow.AddMinutes(_options.AccessTokenExpirationMinutes);
        var accessToken = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(claims),
            Issuer = _options.Issuer,
            Audience = _options.Audience,
            Expires = expires.UtcDateTime,
            SigningCredentials = new SigningCredentials(SigningKey(_options), SecurityAlgorithms.HmacSha256),
        });

        var refreshToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
        return new TokenPair(accessToken, refreshToken, expires);
    }

    public string HashToken(string rawToken) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rawToken)));
}
