using System.Linq.Expressions;
using System.Security.Cryptography;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.SupportAccess;

/// <summary>
/// ElraTro's own login into the customer's system - how support logs in to
/// fix an issue or set up something that was asked for.
///
/// The support account is found by its email, never by user id. This block is
/// the one place an identifier means the mechanism.
/// </summary>
internal static class SupportAccessCore
{
    /// <summary>
    /// This is 31 symbols without 0, 1, I, L or O, so 16 picks give 31^16, about 7.3e23, possible
    /// passwords.
    /// </summary>
    private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

    /// <summary>
    /// 16 characters from an alphabet without look-alikes, in groups of four.
    /// </summary>
    public static string NewOneTimePassword()
    {
        var chars = RandomNumberGenerator.GetItems<char>(Alphabet, 16);

        // The groups of four come out as XXXX-XXXX-XXXX-XXXX, 19 characters including the dashes.
        return $"{new string(chars, 0, 4)}-{new string(chars, 4, 4)}-{new string(chars, 8, 4)}-{new string(chars, 12, 4)}";
    }

    /// <summary>
    /// A password nobody has seen and nobody is told - used to lock the login.
    /// </summary>
    public static string UnknownPassword() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(33));

    /// <summary>
    /// This is the only lookup of the support login, and it matches on the normalized email rather
    /// than an id. A missing row gives null, which every caller must handle.
    /// </summary>
    public static Task<ApplicationUser?> SupportAccountAsync(
        IApplicationDbContext db, CancellationToken ct) =>
        db.Users.FirstOrDefaultAsync(
            u => u.NormalizedEmail == "CONNECT@BRANOREL.LOCAL", ct);

    /// <summary>
    /// Access counts as open only for an active login with an expiry still in the future. A null
    /// expiry or an inactive account reads as closed.
    /// </summary>
    public static bool IsOpen(ApplicationUser? support, DateTimeOffset now) =>
        support is not null
        && support.IsActive
        && support.SupportAccessUntilUtc is { } until
        && until > now;

    public static SupportAccessStatusDto Status(ApplicationUser? support, DateTimeOffset now)
    {
        var isOpen = IsOpen(support, now);
        // The expiry is reported only while access is open, so a lapsed window shows null rather
        // than a past time.
        DateTimeOffset? until = IsOpen(support, now) ? support!.SupportAccessUntilUtc : null;

        return new SupportAccessStatusDto(
            isOpen, until, "connect", support?.LastLoginAtUtc, support?.LastLoginIp);
    }

    /// <summary>
    /// Only a signed-in owner passes - and never the support login itself.
    /// </summary>
    public static async Task EnsureOwnerAsync(
        IApplicationDbContext db, ICurrentUserService current, CancellationToken ct)
    {
        // A request with no user id is treated the same as an id that matches no user.
        if (current.UserId is not { } userId)
            throw new UnauthorizedAccessException("You must be signed in.");

        var me = await db.Users
                     .Include(u => u.UserRoles)
                     .FirstOrDefaultAsync(u => u.Id == userId, ct)
                 ?? throw new UnauthorizedAccessException("You must be signed in.");

        // This is checked before the role lookup, so support is refused even if it holds the Owner
        // role.
        if (me.NormalizedEmail == "CONNECT@BRANOREL.LOCAL")
            throw new ForbiddenException(
                "Support cannot open or extend its own access - only the owner can.", null);

        // The role is matched by its exact name, and more than one role with that name is allowed.
        var ownerRoleIds = await db.Roles
            .Where(r => r.Name == "Owner")
            .Select(r => r.Id)
            .ToListAsync(ct);

        if (!me.UserRoles.Any(r => ownerRoleIds.Contains(r.RoleId)))
            throw new ForbiddenException(
                "Only the owner can open or close ElraTro support access.", null);
    }

    /// <summary>
    /// Revokes every refresh token the user still holds.
    /// </summary>
    public static async Task RevokeSessionsAsync(
        IApplicationDbContext db, Guid userId, string? ip, CancellationToken ct)
    {
        var tokens = await db.RefreshTokens
            .Where(t => t.UserId == userId && t.RevokedAtUtc == null)
            .ToListAsync(ct);

        // Tokens are only marked as revoked here; the caller must call SaveChangesAsync to persist
        // this.
        foreach (var token in tokens)
            token.Revoke(ip, null);
    }
}
