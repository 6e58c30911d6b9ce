namespace BranoRel.Infrastructure.Options;

/// <summary>
/// Strongly-typed binding for the <c>Jwt</c> section of configuration.
/// Populated from appsettings per environment — never hardcode the signing key.
/// </summary>
public class JwtOptions
{
    /// <summary>
    /// Must match the configuration section key used at binding.
    /// </summary>
    public const string SectionName = "Jwt";

    public string Issuer { get; set; } = default!;

    public string Audience { get; set; } = default!;

    /// <summary>HMAC-SHA256 signing key.</summary>
    public string SigningKey { get; set; } = default!;

    /// <summary>
    /// Applied only when the section leaves this value out; 15 minutes.
    /// </summary>
    public int AccessTokenExpirationMinutes { get; set; } = 15;

    /// <summary>
    /// Default of 30 days when the section leaves this value out.
    /// </summary>
    public int RefreshTokenExpirationDays { get; set; } = 30;
}
