using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.MultiBranch;

/// <summary>
/// Device + branch credentials accepted by HQ. HQ only ever stores a hash of the
/// secret, never the device key itself. The record carries CompanyId so it can be
/// scoped per company.
/// </summary>
public class BranchSyncCredential : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }

    public Guid BranchId { get; private set; }
    public Branch Branch { get; private set; } = null!;

    public string DeviceIdentifier { get; private set; } = null!;
    public string DeviceLabel { get; private set; } = null!;
    public string HashedSecret { get; private set; } = null!;

    public string? AccessToken { get; private set; }
    public DateTimeOffset? TokenExpiresAtUtc { get; private set; }

    public string? RefreshToken { get; private set; }
    public DateTimeOffset? RefreshTokenExpiresAtUtc { get; private set; }

    public bool IsActive { get; private set; } = true;
    public DateTimeOffset? RevokedAtUtc { get; private set; }
    public string? RevocationReason { get; private set; }
    public DateTimeOffset? LastSeenAtUtc { get; private set; }

    private BranchSyncCredential()
    {
    }

    public static BranchSyncCredential Create(Guid companyId, Guid branchId, string deviceIdentifier, string deviceLabel, string hashedSecret)
    {
        Guard.AgainstNullOrWhiteSpace(deviceIdentifier, nameof(deviceIdentifier));
        Guard.AgainstNullOrWhiteSpace(deviceLabel, nameof(deviceLabel));
        // The caller supplies the hash, and it is stored exactly as given, without trimming.
        Guard.AgainstNullOrWhiteSpace(hashedSecret, nameof(hashedSecret));

        return new BranchSyncCredential
        {
            Id = Guid.NewGuid(),
            CompanyId = companyId,
            BranchId = branchId,
            DeviceIdentifier = deviceIdentifier.Trim(),
            DeviceLabel = deviceLabel.Trim(),
            HashedSecret = hashedSecret,
            IsActive = true,
        };
    }

    public void UpdateTokens(string accessToken, DateTimeOffset tokenExpiryUtc, string refreshToken, DateTimeOffset refreshExpiryUtc)
    {
        AccessToken = accessToken;
        TokenExpiresAtUtc = tokenExpiryUtc;
        RefreshToken = refreshToken;
        RefreshTokenExpiresAtUtc = refreshExpiryUtc;
    }

    /// <summary>
    /// "Last seen" is a presence signal (is that PC online right now?), not an audit
    /// of every call — it is only moved forward once per five minutes.
    /// </summary>
    public void Touch(DateTimeOffset nowUtc)
    {
        // Updates closer together than five minutes are skipped, so most authenticated calls do
        // not write this column; exactly five minutes does move it.
        if (LastSeenAtUtc is null || nowUtc - LastSeenAtUtc.Value >= TimeSpan.FromMinutes(5))
        {
            LastSeenAtUtc = nowUtc;
        }
    }

    /// <summary>
    /// The revocation time comes from the system clock rather than a parameter, unlike the other
    /// time-stamped methods in these files.
    /// </summary>
    public void Revoke(string reason)
    {
        // Both tokens are cleared, but the hashed secret is kept; calling Revoke again only
        // changes the time and the reason.
        IsActive = false;
        RevokedAtUtc = DateTimeOffset.UtcNow;
        RevocationReason = reason;
        AccessToken = null;
        RefreshToken = null;
    }
}
