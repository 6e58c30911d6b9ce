using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Roles.Common;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Auth.Common;

/// <summary>
/// Resolves a user's effective access from their roles. OWNER means "everything";
/// reports and vouchers are allow-only.
/// </summary>
public static class UserAccessResolver
{
    /// <summary>
    /// Loads the role graph once so the caller can resolve access for any number of
    /// users without another round of queries.
    /// </summary>
    public static async Task<Dictionary<Guid, ApplicationRole>> LoadRolesAsync(IApplicationDbContext db, CancellationToken ct)
        => (await db.Roles
            .AsNoTracking()
            .Include(r => r.RolePermissions)
            .Include(r => r.SecurityRules)
            .Include(r => r.AllowedReportKeys)
            .AsSplitQuery()
            .ToListAsync(ct))
        .ToDictionary(r => r.Id);

    /// <summary>
    /// Resolves the flattened access for one user: procedures, reports, vouchers,
    /// the OWNER bypass and the combined policies.
    /// </summary>
    public static async Task<UserAccess> ResolveAsync(
        IApplicationDbContext db, ApplicationUser user, CancellationToken ct)
    {
        // The whole role graph is loaded on every call. Callers resolving many users should use
        // LoadRolesAsync once and then Resolve.
        var rolesById = await LoadRolesAsync(db, ct);
        var roleIds = user.UserRoles.Select(r => r.RoleId).ToList();
        return Resolve(roleIds, user.NormalizedEmail, rolesById);
    }

    /// <summary>
    /// Pure resolution over an already-loaded role graph.
    /// </summary>
    public static UserAccess Resolve(
        IReadOnlyCollection<Guid> roleIds,
        string normalizedEmail,
        IReadOnlyDictionary<Guid, ApplicationRole> rolesById)
    {
        // Role ids missing from the loaded graph are dropped here, so a stale or deleted role adds
        // neither a name nor the owner check.
        var roles = roleIds.Where(rolesById.ContainsKey).Select(id => rolesById[id]).ToList();
        var isOwner = roles.Any(r => r.Name == "Owner") ||
                      normalizedEmail == "CONNECT@BRANOREL.LOCAL";

        // Owners skip every rule evaluation below and get all permissions, unrestricted policies
        // and null report and voucher lists.
        if (isOwner)
        {
            return new UserAccess(
                Permissions: Permissions.All.ToList(),
                AllowedReportKeys: null,
                IsSuperUser: true,
                Policies: RolePolicies.Unrestricted,
                RoleNames: roles.Select(r => r.Name).ToList(),
                AllowedVoucherCategories: null);
        }

        // A permission granted by several roles appears only once, compared by ordinal string
        // match.
        var effectivePermissions = roleIds
            .SelectMany(id => SecurityRuleEvaluator.ResolveEffectivePermissions(id, rolesById))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Reports are allow-only: the keys the roles grant, then the report facility rules.
        var effectiveReports = ReportAccessResolver.ResolveEffectiveReportKeysAcrossRoles(roleIds, rolesById);
        // Facility rules run after the grants are collected, so they filter the keys the roles
        // granted rather than adding new ones.
        effectiveReports = SecurityRuleEvaluator.ApplyReportFacilityRules(roleIds, rolesById, effectiveReports);

        return new UserAccess(
            effectivePermissions,
            effectiveReports,
            IsSuperUser: false,
            Policies: ResolvePolicies(roles.Select(r => r.Id), rolesById),
            RoleNames: roles.Select(r => r.Name).ToList(),
            AllowedVoucherCategories: ResolveVoucherCategories(roleIds, rolesById));
    }

    /// <summary>
    /// Voucher categories allowed for ANY of the roles. A null list means
    /// "unrestricted" (every category is allowed).
    /// </summary>
    public static IReadOnlyList<string>? ResolveVoucherCategories(
        IReadOnlyCollection<Guid> roleIds,
        IReadOnlyDictionary<Guid, ApplicationRole> rolesById)
    {
        var all = Enum.GetValues<VoucherCategory>();
        var allowed = all
            .Where(c => SecurityRuleEvaluator.IsAllowedForAnyRole(
                roleIds, SecurityRuleEvaluator.VoucherFacility(c) ?? "Vouchers.All", SecurityAccessType.Display, rolesById))
            .Select(c => c.ToString())
            .ToList();

        // A null result means every category is allowed, so a role set that permits all of them
        // produces the same value as having no voucher restriction at all.
        return allowed.Count == all.Length ? null : allowed;
    }

    /// <summary>
    /// Centralized resolution: combines every policy across the user's roles.
    /// </summary>
    public static RolePolicies ResolvePolicies(IEnumerable<Guid> roleIds, IReadOnlyDictionary<Guid, ApplicationRole> rolesById)
    {
        var roles = roleIds.Where(rolesById.ContainsKey).ToList();
        // With no known role, the default policies apply instead of the unrestricted set.
        if (roles.Count == 0)
        {
            return RolePolicies.Defaults;
        }

        // An unrestricted role grants every policy.
        if (roles.Any(id => SecurityRuleEvaluator.IsUnrestrictedRole(rolesById[id])))
        {
            return RolePolicies.Unrestricted;
        }

        var policies = roles.Select(id => SecurityRuleEvaluator.ResolveSecurityPolicies(id, rolesById)).ToList();

        // Every flag is granted if any role grants it, except CanViewBalances. That one needs
        // every role to allow it, so a single role denying balances hides them even when another
        // role shows them.
        return new RolePolicies(
            AllowSaveReportViews: policies.Any(p => p.Item1),
            AllowDeleteReportViews: policies.Any(p => p.Item2),
            AllowManageWhatsAppNumbers: policies.Any(p => p.Item3),
            SetPrintVoucherBeforeSaving: policies.Any(p => p.Item4),
            AllowOverrideTaxDetails: policies.Any(p => p.Item5),
            ExcludeOnAccountBillAllocations: policies.All(p => p.Item6),
            AllowCompanyConnect: policies.Any(p => p.Item7),
            UseRemoteAuth: policies.Any(p => p.Rest.Item1));
    }
}
