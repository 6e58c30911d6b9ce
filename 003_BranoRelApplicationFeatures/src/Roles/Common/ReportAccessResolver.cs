using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Roles.Common;

/// <summary>
/// Resolves a role's <em>effective</em> report-key allow-list by walking its <see cref="ApplicationRole.BaseRoleId"/>
/// chain (child → root) and taking the first role that has any <see cref="RoleReportAccess"/> rows. If
/// no role in the chain has any, <see langword="null"/> — no restriction.
/// </summary>
public static class ReportAccessResolver
{
    /// <summary>Guards against a self-referential/cyclic <see cref="ApplicationRole.BaseRoleId"/>
    /// chain.</summary>
    private const int MaxChainDepth = 32;

    /// <summary>
    /// Returns the effective report-key set for <paramref name="roleId"/> given the roles in
    /// <paramref name="rolesById"/> keyed by id. <see langword="null"/> — not an empty set — means
    /// "no rows anywhere in the chain / unknown role": no report restriction applies.
    /// </summary>
    public static IReadOnlySet<string>? ResolveEffectiveReportKeys(
        Guid roleId,
        IReadOnlyDictionary<Guid, ApplicationRole> rolesById)
    {
        // Tracks ids already seen so that a chain which loops back on itself stops at the first
        // repeat rather than only at MaxChainDepth.
        var visited = new HashSet<Guid>();
        Guid? current = roleId;
        // The loop ends at a root (BaseRoleId null) or after MaxChainDepth steps, whichever comes
        // first; hitting the cap returns null, so a very deep chain ends up unrestricted.
        for (var depth = 0; current is not null && depth < MaxChainDepth; depth++)
        {
            // A repeated id or an id missing from rolesById ends the walk, and the method returns
            // null, which means unrestricted, not an empty set.
            if (!visited.Add(current.Value) || !rolesById.TryGetValue(current.Value, out var role))
                break;

            // The first role in the chain that has any rows wins outright; its keys are not merged
            // with any ancestor's. Example: if the child has 2 keys and the parent has 40, the
            // result is the 2.
            if (role.AllowedReportKeys.Count > 0)
            {
                // The comparer ignores case, so keys that differ only in case collapse into one
                // entry and later lookups ignore case as well.
                var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in role.AllowedReportKeys)
                    keys.Add(row.ReportKey);
                return keys;
            }

            // A role with no rows falls back to its parent.
            current = role.BaseRoleId;
        }

        return null;
    }

    /// <summary>
    /// Resolves a user's effective report access across several roles:
    /// <list type="number">
    /// <item><paramref name="roleIds"/> empty → empty set (no reports).</item>
    /// <item>Any one role resolves to <see langword="null"/> → <see langword="null"/> (unrestricted).</item>
    /// <item>Otherwise → the union of every role's resolved keys.</item>
    /// </list>
    /// </summary>
    public static IReadOnlySet<string>? ResolveEffectiveReportKeysAcrossRoles(
        IEnumerable<Guid> roleIds,
        IReadOnlyDictionary<Guid, ApplicationRole> rolesById)
    {
        // Case-insensitive like the per-role sets, so the union drops keys that differ only in
        // case.
        var union = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // This separates "no roles at all" (empty set, no reports) from "roles whose lists add up
        // to nothing".
        var anyRole = false;
        foreach (var roleId in roleIds)
        {
            anyRole = true;
            // Each role is resolved on its own, so the whole chain walk runs once per role id.
            var resolved = ResolveEffectiveReportKeys(roleId, rolesById);
            // A single unrestricted role makes the whole user unrestricted and stops the loop
            // early, whatever the other roles allow.
            if (resolved is null)
                return null; // one role with no report list at all — no restriction.
            // Example: roles allowing {a, b} and {B, c} give {a, b, c}.
            union.UnionWith(resolved);
        }

        // A fresh empty set is returned for no roles, so callers can treat an empty result as "no
        // reports allowed".
        return anyRole ? union : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
