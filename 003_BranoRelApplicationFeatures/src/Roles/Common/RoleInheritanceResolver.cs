using BranoRel.Domain.Entities.Identity;

namespace BranoRel.Application.Features.Roles.Common;

public static class RoleInheritanceResolver
{
    /// <summary>
    /// Upper bound on chain length, so even a long chain not caught as a cycle cannot loop forever.
    /// </summary>
    private const int MaxChainDepth = 32;

    /// <summary>
    /// Collects the role's own keys plus those of every base role up the chain. The walk stops at a
    /// role missing from rolesById, at a repeated id or after MaxChainDepth steps, so a broken or
    /// cyclic chain yields a partial set rather than an error or a hang.
    /// </summary>
    public static IReadOnlySet<string> ResolveEffectivePermissions(Guid roleId, IReadOnlyDictionary<Guid, ApplicationRole> rolesById)
    {
        var permissions = new HashSet<string>();
        var seen = new HashSet<Guid>();

        Guid? currentId = roleId;
        var depth = 0;

        while (currentId.HasValue && depth < MaxChainDepth)
        {
            if (!seen.Add(currentId.Value) || !rolesById.TryGetValue(currentId.Value, out var role))
                break;

            foreach (var rp in role.RolePermissions)
                permissions.Add(rp.PermissionKey);

            currentId = role.BaseRoleId;
            depth++;
        }

        return permissions;
    }

    /// <summary>
    /// The nearest role in the chain that sets either limit decides; base roles are consulted only
    /// while neither is set. (null, null) means no role in the chain limits backdating.
    /// </summary>
    public static (int? MaxBackdatedVoucherDays, DateOnly? BackdatedVoucherCutoffDate) ResolveBackdatedPolicy(
        Guid roleId,
        IReadOnlyDictionary<Guid, ApplicationRole> rolesById)
    {
        var seen = new HashSet<Guid>();
        Guid? currentId = roleId;
        for (var depth = 0; currentId.HasValue && depth < MaxChainDepth; depth++)
        {
            if (!seen.Add(currentId.Value) || !rolesById.TryGetValue(currentId.Value, out var role))
                break;

            // Either side being set makes this role the one that decides; take the whole pair from it,
            // so you cannot end up with a day count from one role and a date from another.
            if (role.MaxBackdatedVoucherDays is not null || role.BackdatedVoucherCutoffDate is not null)
                return (role.MaxBackdatedVoucherDays, role.BackdatedVoucherCutoffDate);

            currentId = role.BaseRoleId;
        }

        return (null, null);
    }

    // The earliest date this role lets a user enter a voucher for - the later of its day-based and date-based
    // limits, since both have to be satisfied. null means nothing holds this role back.
    public static DateOnly? ResolveEarliestAllowedDate(Guid roleId, IReadOnlyDictionary<Guid, ApplicationRole> rolesById, DateOnly today)
    {
        var (days, cutoff) = ResolveBackdatedPolicy(roleId, rolesById);
        // For example, with today 10 March and 7 days, byDays is 3 March. With a cutoff of 5 March
        // the result is 5 March; with only one limit set, that one is used.
        DateOnly? byDays = days.HasValue ? today.AddDays(-days.Value) : null;

        return byDays is not null && cutoff is not null
            ? (byDays.Value > cutoff.Value ? byDays.Value : cutoff.Value)
            : byDays ?? cutoff;
    }

    // A user holding several roles, whichever is the most generous wins - so one unrestricted role the user
    // also happens to have is enough to let them backdate, which is the intent of a plain "additive" layering.
    // null means at least one of their roles is completely unrestricted.
    public static DateOnly? ResolveEarliestAllowedDateAcrossRoles(
        IEnumerable<Guid> roleIds,
        IReadOnlyDictionary<Guid, ApplicationRole> rolesById,
        DateOnly today)
    {
        // An empty roleIds gives null, which counts as unrestricted.
        DateOnly? earliest = null;
        foreach (var roleId in roleIds)
        {
            var candidate = ResolveEarliestAllowedDate(roleId, rolesById, today);
            // A role with no limit at all wins outright, so the rest are not looked at.
            if (candidate is null)
                return null;
            if (earliest is null || candidate.Value < earliest.Value)
                earliest = candidate.Value;
        }
        return earliest;
    }

    /// <summary>
    /// True if making proposedBaseRoleId the base of roleId would close a loop, that is, if the
    /// proposed chain reaches roleId or revisits a role. A base role missing from rolesById ends
    /// the chain and counts as no cycle.
    /// </summary>
    public static bool WouldCreateCycle(Guid roleId, Guid? proposedBaseRoleId, IReadOnlyDictionary<Guid, ApplicationRole> rolesById)
    {
        if (!proposedBaseRoleId.HasValue)
            return false;

        var seen = new HashSet<Guid>();
        Guid? currentId = proposedBaseRoleId;
        var depth = 0;

        while (currentId.HasValue && depth < MaxChainDepth)
        {
            if (currentId.Value == roleId)
                return true;
            if (!seen.Add(currentId.Value))
                return true;
            if (!rolesById.TryGetValue(currentId.Value, out var role))
                return false;

            currentId = role.BaseRoleId;
            depth++;
        }

        return false;
    }
}
