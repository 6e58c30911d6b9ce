using System.Linq.Expressions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Entities.MultiBranch;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Users;

/// <summary>
/// Builds the HQ users payload (users + roles + hierarchy) for a branch sync.
/// Takes the branch's logins, each user's role resolved via the login, and the distinct role set
/// (with the base-role hierarchy walked).
/// A login whose user is missing or cannot be sent, or whose role is unknown, is skipped rather than
/// failing the whole send.
/// </summary>
public sealed class GetBranchUsersPackageQueryHandler
    : IRequestHandler<GetBranchUsersPackageQuery, BranchUsersPayload>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;

    public GetBranchUsersPackageQueryHandler(IApplicationDbContext db, ICurrentUserService user)
    {
        _db = db;
        _user = user;
    }

    public async Task<BranchUsersPayload> Handle(GetBranchUsersPackageQuery request, CancellationToken ct)
    {
        // The caller must be the requested branch of the company.
        await BranchCallerGuard.EnsureAsync(_db, _user, request.CompanyId, request.BranchId, ct);

        await _db.SaveChangesAsync(ct);

        // 1) The logins of this branch.
        var logins = await _db.BranchLogins.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId && l.BranchId == request.BranchId).ToListAsync(ct);
        var userIds = logins.Select(l => l.UserId).ToList();

        // 2) The users.
        var users = await _db.Users.AsNoTracking()
            .Where(u => userIds.Contains(u.Id)).ToListAsync(ct);

        // 3) Roles — all of them, so every base role in a hierarchy can be resolved.
        var roles = await _db.Roles.AsNoTracking()
            .Include(r => r.RolePermissions)
            .Include(r => r.SecurityRules)
            .Include(r => r.AllowedReportKeys)
            .ToListAsync(ct);
        var rolesById = roles.ToDictionary(r => r.Id);

        var payload = new BranchUsersPayload();

        // 4) The distinct role set, each with its permission/report set, settings and base-role
        //    chain. Built in a local function so the hierarchy walk stays one declaration.
        var sent = new HashSet<Guid>();
        void AddRoleWithHierarchy(ApplicationRole role, int depth)
        {
            // The depth limit stops a base-role cycle from recursing forever. The walk gives up 33
            // levels above the starting role, so roles further up the chain are not sent.
            if (sent.Contains(role.Id) || depth > 32) return;          // already sent / cycle guard
            // Parent base role first, so the receiver can push parents before children.
            if (role.BaseRoleId is Guid parentId && rolesById.TryGetValue(parentId, out var parent))
                AddRoleWithHierarchy(parent, depth + 1);
            // Checked again after the parent walk because a cycle can lead back to this role and
            // add it first. This keeps each role in the payload once.
            if (!sent.Add(role.Id)) return;
            // A role is appended only after its parent, so the list is always ordered parents
            // first.
            payload.Roles.Add(ToPayload(role, rolesById));
        }

        // 5) Users with each user's active role, looked up in the in-memory lists.
        foreach (var login in logins.OrderBy(l => l.UserId))
        {
            var u = users.FirstOrDefault(x => x.Id == login.UserId);
            // A login whose user is missing or unsendable is dropped, and the rest of the package
            // is still sent.
            if (u == null || BranchLoginRules.CannotSendReason(u) != null) continue;      // skip-not-fail
            // A login pointing to an unknown role is dropped too, so every user sent has a role in
            // the payload.
            if (!rolesById.TryGetValue(login.RoleId, out var role)) continue;             // defensive

            // The role is added before the user, so a user's RoleName always matches a role
            // already in the package.
            AddRoleWithHierarchy(role, 0);
            payload.Users.Add(new BranchUserPayload
            {
                HqUserId = u.Id,
                FullName = u.FullName,
                Email = u.Email,
                PhoneNumber = u.PhoneNumber,
                PasswordHash = u.PasswordHash,        // copied verbatim.
                IsActive = u.IsActive,
                RoleName = role.Name,
            });
        }
        return payload;
    }

    /// <summary>
    /// Keys are de-duplicated and sorted ordinally, and rules are sorted by SortOrder. The same
    /// role data therefore always gives identical lists. BaseRoleName is null when the role has no
    /// base role or its base role is not among the loaded roles.
    /// </summary>
    private static BranchRolePayload ToPayload(
        ApplicationRole r, IReadOnlyDictionary<Guid, ApplicationRole> rolesById) => new()
    {
        Name = r.Name,
        BaseRoleName = r.BaseRoleId is Guid b && rolesById.TryGetValue(b, out var parent) ? parent.Name : null,
        Description = r.Description,
        IsSystemDefined = r.IsSystemDefined,
        PermissionKeys = r.RolePermissions.Select(p => p.PermissionKey).Distinct().OrderBy(k => k, StringComparer.Ordinal).ToList(),
        AllowedReportKeys = r.AllowedReportKeys.Select(k => k.ReportKey).Distinct().OrderBy(k => k, StringComparer.Ordinal).ToList(),
        MaxBackdatedVoucherDays = r.MaxBackdatedVoucherDays,
        BackdatedVoucherCutoffDate = r.BackdatedVoucherCutoffDate,
        AllowSaveReportViews = r.AllowSaveReportViews,
        AllowDeleteReportViews = r.AllowDeleteReportViews,
        AllowManageWhatsAppNumbers = r.AllowManageWhatsAppNumbers,
        SetPrintVoucherBeforeSaving = r.SetPrintVoucherBeforeSaving,
        AllowOverrideTaxDetails = r.AllowOverrideTaxDetails,
        ExcludeOnAccountBillAllocations = r.ExcludeOnAccountBillAllocations,
        AllowCompanyConnect = r.AllowCompanyConnect,
        UseRemoteAuth = r.UseRemoteAuth,
        SecurityRules = r.SecurityRules.OrderBy(s => s.SortOrder)
                         .Select(s => new BranchSecurityRulePayload(s.RuleType, s.AccessType, s.Facility, s.SortOrder))
                         .ToList(),
    };

}
