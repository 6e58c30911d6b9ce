/*
 * Holds one refresh token by its hash for a user, with its expiry, creating IP, device and
 * revocation details. IsActive combines the two checks, so a token is active only while it is
 * unrevoked and before its expiry instant.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Identity;

/// <summary>Long-lived refresh token issued at login. Stored hashed — never raw.</summary>
public partial class RefreshToken : BaseEntity
{
    public Guid UserId { get; private set; }
    public string TokenHash { get; private set; } = null!;
    public DateTimeOffset ExpiresAtUtc { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; } = DateTimeOffset.UtcNow;
    public string? CreatedByIp { get; private set; }
    public DateTimeOffset? RevokedAtUtc { get; private set; }
    public string? RevokedByIp { get; private set; }
    public string? ReplacedByTokenHash { get; private set; }
    public string? DeviceInfo { get; private set; }

    /// <summary>
    /// Expiry is inclusive: at exactly ExpiresAtUtc the token already counts as expired.
    /// </summary>
    public bool IsExpired => DateTimeOffset.UtcNow >= ExpiresAtUtc;
    public bool IsRevoked => RevokedAtUtc != null;
    public bool IsActive => !IsRevoked && !IsExpired;

    private RefreshToken() { }

    public RefreshToken(Guid userId, string tokenHash, DateTimeOffset expiresAtUtc, string? createdByIp, string? deviceInfo)
    {
        UserId = Guard.AgainstEmpty(userId, nameof(userId));
        TokenHash = Guard.AgainstNullOrWhiteSpace(tokenHash, nameof(tokenHash));
        ExpiresAtUtc = expiresAtUtc;
        CreatedByIp = createdByIp;
        DeviceInfo = deviceInfo;
    }

    /// <summary>
    /// Revoking again overwrites the earlier time and IP. Passing the successor's hash links a
    /// rotated token to its replacement.
    /// </summary>
    public void Revoke(string? byIp, string? replacedByTokenHash = null)
    {
        RevokedAtUtc = DateTimeOffset.UtcNow;
        RevokedByIp = byIp;
        ReplacedByTokenHash = replacedByTokenHash;
    }
}
