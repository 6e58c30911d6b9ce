using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Users.Common;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Users;

/// <summary>Single source of truth for which local logins HQ owns (the replicated <see cref="HqManagedUser"/> register).
/// Branch-local user endpoints consult it to refuse edits to HQ-managed logins.</summary>
public static class HqManagedLogins
{
    public const string ChangeAtHq =
        "is managed by head office (HQ): change it at HQ (HQ & Branches > HQ users & roles, or Admin > Users there) - this branch gets the change within a minute.";

    /// <summary>
    /// Membership is the only test: a login counts as HQ-managed exactly when a register row points
    /// at its local user id, whatever that row holds.
    /// </summary>
    public static Task<bool> IsHqManagedAsync(IApplicationDbContext db, Guid localUserId, CancellationToken ct)
        => db.HqManagedUsers.AsNoTracking().AnyAsync(m => m.LocalUserId == localUserId, ct);

    /// <summary>Throws a friendly <see cref="ConflictException"/> when <paramref name="localUserId"/> is HQ-managed.
    /// An unrestricted caller may still change these logins when <paramref name="ownerMayOverride"/> is set.</summary>
    public static async Task EnsureLocalChangeAllowedAsync(IApplicationDbContext db, ICurrentUserService caller,
        Guid localUserId, string who, CancellationToken ct, bool ownerMayOverride = true)
    {
        if (!await IsHqManagedAsync(db, localUserId, ct))
        {
            return;
        }

        // The register check runs first, so non-HQ logins pass without consulting the caller's
        // rights; passing ownerMayOverride false blocks even unrestricted callers.
        if (ownerMayOverride && UserAccessRules.IsUnrestricted(caller))
        {
            return;
        }

        // The message reads as a sentence, so who should be the display name of the login being
        // changed.
        throw new ConflictException($"{who} {ChangeAtHq}");
    }
}
