/*
 * Exchanges a presented refresh token for a new access/refresh pair, rejecting unknown, reused,
 * expired or deactivated-user tokens with UnauthorizedAccessException. The raw token is hashed and
 * looked up. A reuse of a revoked token either gets a soft rejection inside a short grace window
 * or revokes every live token of that user. Party-portal users with no roles get a role repaired
 * before permissions are resolved. Revoking the old token and adding its replacement share one
 * final save.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Auth.Common;
using BranoRel.Application.Features.Auth.Dtos;
using BranoRel.Domain.Entities.Identity;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Auth.Commands;

/// <summary>
/// Handles RefreshTokenCommand; each failure path throws rather than returning a result.
/// </summary>
public class RefreshTokenCommandHandler : IRequestHandler<RefreshTokenCommand, AuthResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ITokenService _tokenService;
    private readonly ICurrentUserService _currentUser;

    /// <summary>
    /// Refresh tokens are single-use: "/refresh" rotates the presented token (old
    /// revoked, new minted). Two in-flight refreshes with the SAME token would
    /// otherwise race and the loser's apparent "reuse" would revoke every one of the
    /// user's sessions. A reuse inside this window is taken as that harmless
    /// concurrency, not theft.
    /// </summary>
    private static readonly TimeSpan RotationGrace = TimeSpan.FromMinutes(2);

    public RefreshTokenCommandHandler(
        IApplicationDbContext db,
        ITokenService tokenService,
        ICurrentUserService currentUser)
    {
        _db = db;
        _tokenService = tokenService;
        _currentUser = currentUser;
    }

    public async Task<AuthResultDto> Handle(RefreshTokenCommand request, CancellationToken cancellationToken)
    {
        var tokenHash = _tokenService.HashToken(request.RefreshToken);
        // Only hashes are stored, so lookup is by the hash of the presented value; a token never
        // issued finds nothing.
        var existing = await _db.RefreshTokens.FirstOrDefaultAsync(t => t.TokenHash == tokenHash, cancellationToken);
        if (existing is null)
        {
            throw new UnauthorizedAccessException("Invalid refresh token.");
        }

        if (existing.IsRevoked)
        {
            // Token reuse detected — revoke ALL tokens for this user (defensive logic), except
            // a near-simultaneous re-use of a token that was JUST rotated away — that is a
            // concurrent refresh, not theft. Anything farther in the past still takes the
            // hard path below.
            if (existing.ReplacedByTokenHash is not null
                && existing.RevokedAtUtc is { } revoked
                && DateTimeOffset.UtcNow - revoked < RotationGrace)
            {
                throw new UnauthorizedAccessException(
                    "This session was refreshed a moment ago in another window.");
            }

            // Only tokens not yet revoked are loaded, so earlier revocation times and replacement
            // links are kept.
            var allTokens = await _db.RefreshTokens
                .Where(t => t.UserId == existing.UserId && t.RevokedAtUtc == null)
                .ToListAsync(cancellationToken);

            foreach (var token in allTokens)
            {
                // A null replacement hash marks these as revoked by reuse detection, not by
                // rotation.
                token.Revoke(_currentUser.IpAddress, null);
            }

            // Saved before throwing so the revocations persist even though the request fails.
            await _db.SaveChangesAsync(cancellationToken);
            throw new UnauthorizedAccessException("Refresh token has already been used. All sessions have been revoked for safety.");
        }

        if (existing.IsExpired)
        {
            throw new UnauthorizedAccessException("Refresh token has expired. Please log in again.");
        }

        var user = await _db.Users
            .Include(u => u.UserRoles)
            .Include(u => u.CompanyAccess)
            .FirstOrDefaultAsync(u => u.Id == existing.UserId, cancellationToken)
            ?? throw new UnauthorizedAccessException("User not found.");

        if (!user.IsActive)
        {
            throw new UnauthorizedAccessException("This account has been deactivated.");
        }
        // ElraTro support access has lapsed on this installation — refuse the refresh,
        // so a session that was live at the moment support was disabled cannot be
        // refreshed in place.
        if (user.NormalizedEmail == "CONNECT@BRANOREL.LOCAL"
            && !(user.SupportAccessUntilUtc is { } sa && sa > DateTimeOffset.UtcNow))
        {
            throw new UnauthorizedAccessException(
                "ElraTro support access is closed on this installation. The owner signs in with their own user name and opens it for a few hours " +
                "from Support access (desktop: Administration > Support access; web / HQ: Help > Support access) and reads out the one-time password.");
        }

        // A party user with no roles gets one assigned here, before UserAccessResolver runs, so
        // the new role's permissions appear in this token pair.
        if (user.PartyLedgerId.HasValue && user.UserRoles.Count == 0)
        {
            var healLedger = await _db.Ledgers.AsNoTracking().FirstOrDefaultAsync(l => l.Id == user.PartyLedgerId.Value, cancellationToken);
            if (healLedger is not null)
            {
                var healGroups = await _db.AccountGroups.AsNoTracking().Where(g => g.CompanyId == healLedger.CompanyId).ToListAsync(cancellationToken);
                var healType = BranoRel.Application.Features.PartyPortal.Common.PartyTypeResolver.Resolve(healLedger.AccountGroupId, healGroups);
                // Any resolved type other than "Vendor" gets the customer role.
                var healRoleName = healType == "Vendor" ? "PartyVendor" : "PartyCustomer";
                var healRole = await _db.Roles.FirstOrDefaultAsync(r => r.Name == healRoleName, cancellationToken);
                if (healRole is null)
                {
                    healRole = new ApplicationRole(
                        healRoleName,
                        healType == "Vendor" ? "Vendor self-service portal role" : "Customer self-service portal role",
                        isSystemDefined: false);
                    healRole.GrantPermission("Party.Portal.View");
                    healRole.GrantPermission("Party.Portal.ViewLedger");
                    healRole.GrantPermission("Party.Portal.MakePayment");
                    // Only the customer role gets the order-placing permission.
                    if (healType != "Vendor")
                    {
                        healRole.GrantPermission("Party.Portal.PlaceOrder");
                    }
                    _db.Roles.Add(healRole);
                    // The new role is saved on its own before it is assigned to the user.
                    await _db.SaveChangesAsync(cancellationToken);
                }
                user.AssignRole(healRole.Id);
                await _db.SaveChangesAsync(cancellationToken);
            }
        }

        var access = await UserAccessResolver.ResolveAsync(_db, user, cancellationToken);
        var permissions = access.Permissions;
        var allowedReportKeys = access.AllowedReportKeys;
        var isSuperUser = access.IsSuperUser;
        var roleNames = access.RoleNames;

        var partyType = default(string?);
        Guid? partyCompanyId = null;
        // The ledger is loaded again here, also when the repair above already read it, to get the
        // party's company and type for the response.
        if (user.PartyLedgerId.HasValue)
        {
            var partyLedger = await _db.Ledgers.AsNoTracking().Include(l => l.AccountGroup).FirstOrDefaultAsync(l => l.Id == user.PartyLedgerId.Value, cancellationToken);
            if (partyLedger is not null)
            {
                partyCompanyId = partyLedger.CompanyId;
                var allGroups = await _db.AccountGroups.AsNoTracking().Where(g => g.CompanyId == partyLedger.CompanyId).ToListAsync(cancellationToken);
                partyType = BranoRel.Application.Features.PartyPortal.Common.PartyTypeResolver.Resolve(partyLedger.AccountGroupId, allGroups);
            }
        }

        var accessibleCompanyIds = user.CompanyAccess.Select(c => c.CompanyId).ToList();
        // A party user's ledger company takes priority; only users without one get the staff
        // default from DefaultCompanyResolver.
        var defaultCompanyId = partyCompanyId ?? await DefaultCompanyResolver.ResolveForStaffAsync(
            _db, user, accessibleCompanyIds, isSuperUser, cancellationToken);

        var tokens = _tokenService.GenerateTokenPair(
            user.Id, user.Email,
            permissions, partyCompanyId, accessibleCompanyIds, isSuperUser,
            request.DeviceInfo, _currentUser.IpAddress, allowedReportKeys);

        // Only the hash of the new refresh token is stored, with a 30-day expiry; the raw value
        // goes back to the client alone.
        var newRefreshToken = new RefreshToken(
            user.Id,
            _tokenService.HashToken(tokens.RefreshToken),
            DateTimeOffset.UtcNow.AddDays(30),
            _currentUser.IpAddress,
            request.DeviceInfo);

        // Linking the old token to the new hash is what lets a near-simultaneous reuse of the old
        // token hit the grace path rather than a mass revocation.
        existing.Revoke(_currentUser.IpAddress, newRefreshToken.TokenHash);

        _db.RefreshTokens.Add(newRefreshToken);
        // Old-token revocation and new-token insert are saved together, so a failure here leaves
        // the old token still usable.
        await _db.SaveChangesAsync(cancellationToken);

        return new AuthResultDto(
            user.Id,
            user.FullName,
            user.Email,
            tokens.AccessToken,
            tokens.RefreshToken,
            tokens.AccessTokenExpiresAtUtc,
            roleNames,
            permissions,
            user.PartyLedgerId,
            partyType,
            user.MustResetPassword,
            defaultCompanyId,
            allowedReportKeys,
            access.Policies,
            access.AllowedVoucherCategories);
    }
}
