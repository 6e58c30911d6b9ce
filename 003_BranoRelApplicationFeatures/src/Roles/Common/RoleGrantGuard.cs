/*
 * Stops a signed-in user from handing out permission keys they do not hold. EnsureCanGrant throws
 * a validation error that lists the display names of the offending keys. Role assignment expands
 * each role into its effective keys, inheritance included, and passes them all to EnsureCanGrant
 * as new keys. Callers that are not authenticated skip both checks.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Roles.Rights;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Roles.Common;

public static class RoleGrantGuard
{
    public static void EnsureCanGrant(
        ICurrentUserService user,
        IEnumerable<string> currentKeys,
        IEnumerable<string> newKeys,
        string what = "a role")
    {
        if (!user.IsAuthenticated)
            return;

        var had = new HashSet<string>(currentKeys, StringComparer.OrdinalIgnoreCase);
        // Keys the role already had are exempt. An editor lacking "x" can still save a role
        // holding {x, y} unchanged, but adding "z" without holding it is denied.
        var denied = newKeys
            .Where(k => !had.Contains(k) && !user.HasPermission(k))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(k => k)
            .ToList();

        if (denied.Count == 0)
            return;

        // names, so the owner sees what to untick
        var names = RoleRightsGrid.NamesOf(denied);
        throw new ValidationAppException(new Dictionary<string, string[]>
        {
            [string.Empty] = new[]
            {
                $"You cannot give {what} rights you do not have yourself ({string.Join(", ", names)}). Untick them, or ask the owner."
            }
        });
    }

    public static IReadOnlySet<string> Effective(Guid roleId, IReadOnlyDictionary<Guid, ApplicationRole> rolesById)
        => RoleInheritanceResolver.ResolveEffectivePermissions(roleId, rolesById);

    // A role counts for its effective keys, inherited ones included.
    public static async Task EnsureCanAssignRolesAsync(
        IApplicationDbContext db,
        ICurrentUserService user,
        IEnumerable<Guid> newRoleIds,
        CancellationToken ct)
    {
        var ids = newRoleIds.Distinct().ToList();
        if (ids.Count == 0 || !user.IsAuthenticated)
            return;
        // Loads every role because an inheritance chain may reach any of them. Ids with no
        // matching role are dropped silently.
        var roles = await db.Roles.Include(r => r.RolePermissions).ToDictionaryAsync(r => r.Id, ct);
        var toAssign = ids.Where(roles.ContainsKey).SelectMany(id => Effective(id, roles));
        // Passes an empty current set, so every effective key of every role counts as newly
        // granted.
        EnsureCanGrant(user, [], toAssign, "a user a role with");
    }
}
