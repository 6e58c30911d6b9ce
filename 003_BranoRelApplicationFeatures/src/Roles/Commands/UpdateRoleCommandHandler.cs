using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Roles.Common;
using BranoRel.Application.Features.Roles.Dtos;
using BranoRel.Application.Features.Users.Common;
using BranoRel.Domain.Entities.Identity;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;
using MediatR;

namespace BranoRel.Application.Features.Roles.Commands;

/// <summary>
/// Applies a full role update; callers must send every policy flag, since each one is overwritten.
/// </summary>
public class UpdateRoleCommandHandler : IRequestHandler<UpdateRoleCommand, RoleDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService? _user;
    public UpdateRoleCommandHandler(IApplicationDbContext db, ICurrentUserService? user = null) { _db = db; _user = user; }

    public async Task<RoleDto> Handle(UpdateRoleCommand request, CancellationToken cancellationToken)
    {
        // Permissions, report access and security rules all live in their own
        // tables — eager-load them.
        var allRoles = await _db.Roles.Include(r => r.RolePermissions).Include(r => r.SecurityRules).Include(r => r.AllowedReportKeys).ToListAsync(cancellationToken);
        var rolesById = allRoles.ToDictionary(r => r.Id);

        // Every role is loaded once up front so the inheritance checks and effective-permission
        // resolution below work on the same in-memory graph that is being edited.
        var role = rolesById.GetValueOrDefault(request.RoleId) ?? throw new NotFoundException(nameof(ApplicationRole), request.RoleId);

        // Unrestricted roles always have every right by design, so only an
        // unrestricted user may modify them.
        if (_user is not null && SecurityRuleEvaluator.IsUnrestrictedRole(role) && !UserAccessRules.IsUnrestricted(_user))
            throw new ForbiddenException($"The {role.Name} role always has every right and cannot be changed.");

        // Security guard: the requesting user may only grant permissions /
        // report access that their own role already has — snapshot the
        // effective set before any edits.
        var effectiveBefore = RoleGrantGuard.Effective(role.Id, rolesById).ToList();

        // System-defined roles are immutable — ignore name/description changes silently.
        if (!role.IsSystemDefined)
        {
            // A role may not be renamed to a name already taken
            // (case-insensitively) by another existing role.
            var nameTaken = await _db.Roles.AnyAsync(r => r.Id != request.RoleId && r.Name.ToLower() == request.Name.Trim().ToLower(), cancellationToken);
            if (nameTaken)
                throw new ConflictException($"A role named '{request.Name}' already exists.");
            // Renaming onto a name a soft-deleted role still holds — free it first.
            if (!string.Equals(role.Name, request.Name.Trim(), StringComparison.OrdinalIgnoreCase))
                await RoleNames.FreeFromDeletedRolesAsync(_db, request.Name, cancellationToken);
            role.UpdateDetails(request.Name, request.Description);
        }

        // Sync permissions: revoke keys no longer requested and grant new ones;
        // unchanged keys are left alone, so re-saving a role is a no-op.
        if (request.PermissionKeys is not null)
        {
            // Hash sets make the two Except passes order-independent and ignore duplicate keys in
            // the request.
            var requestedPerms = request.PermissionKeys.Distinct().ToHashSet();
            var currentPerms = role.RolePermissions.Select(p => p.PermissionKey).ToHashSet();
            foreach (var revokedPerm in currentPerms.Except(requestedPerms))
                role.RevokePermission(revokedPerm);
            foreach (var addedPerm in requestedPerms.Except(currentPerms))
                role.GrantPermission(addedPerm);
        }

        // Same null-versus-empty rule as permissions: null keeps report access, empty clears it.
        if (request.AllowedReportKeys is not null)
        {
            var requestedReports = request.AllowedReportKeys.Distinct().ToHashSet();
            var currentReports = role.AllowedReportKeys.Select(k => k.ReportKey).ToHashSet();
            foreach (var revokedReport in currentReports.Except(requestedReports))
                role.RevokeReportKey(revokedReport);
            foreach (var addedReport in requestedReports.Except(currentReports))
                role.AllowReportKey(addedReport);
        }

        if (request.BaseRoleId.HasValue)
        {
            // The base role must be one of the loaded roles; an unknown id is rejected before the
            // cycle check indexes into rolesById.
            if (!rolesById.ContainsKey(request.BaseRoleId.Value))
                throw new NotFoundException(nameof(ApplicationRole), request.BaseRoleId.Value);
            if (RoleInheritanceResolver.WouldCreateCycle(role.Id, request.BaseRoleId, rolesById))
                throw new ConflictException($"Setting '{rolesById[request.BaseRoleId.Value].Name}' as the base role for '{role.Name}' would create a circular inheritance chain.");
        }
        // Runs even when BaseRoleId is null, so a request without a base role clears any existing
        // one rather than keeping it.
        role.SetBaseRole(request.BaseRoleId);

        // Effective set AFTER all edits, so inheritance can't bypass the guard.
        if (_user is not null)
            RoleGrantGuard.EnsureCanGrant(_user, effectiveBefore, RoleGrantGuard.Effective(role.Id, rolesById), "a role");

        role.SetBackdatedVoucherPolicy(request.MaxBackdatedVoucherDays, request.BackdatedVoucherCutoffDate);
        role.SetSecurityPolicies(request.AllowSaveReportViews, request.AllowDeleteReportViews, request.AllowManageWhatsAppNumbers, request.SetPrintVoucherBeforeSaving, request.AllowOverrideTaxDetails, request.ExcludeOnAccountBillAllocations, request.AllowCompanyConnect, request.UseRemoteAuth);
        // A null list keeps the existing rules; a non-null list replaces them wholesale.
        if (request.SecurityRules is not null)
        {
            // Blank facilities are dropped before numbering, so idx counts only kept rules; a
            // SortOrder of zero or below falls back to position, e.g. the second kept rule gets 2.
            var rules = request.SecurityRules.Where(s => !string.IsNullOrWhiteSpace(s.Facility)).Select((s, idx) => new RoleSecurityRule(role.Id, s.RuleType, s.AccessType, s.Facility, s.SortOrder > 0 ? s.SortOrder : idx + 1)).ToList();
            role.SetSecurityRules(rules);
        }

        // Nothing is persisted until every guard above has passed, so a thrown exception leaves
        // the stored role unchanged.
        await _db.SaveChangesAsync(cancellationToken);
        // Resolved from the in-memory graph after the edits, so the returned set reflects the new
        // base role and grants.
        var effectivePermissions = SecurityRuleEvaluator.ResolveEffectivePermissions(role.Id, rolesById);
        // Null when there is no base role or its id is not among the loaded roles.
        var baseRoleName = role.BaseRoleId.HasValue ? rolesById.GetValueOrDefault(role.BaseRoleId.Value)?.Name : null;
        return new RoleDto(role.Id, role.Name, role.Description, role.IsSystemDefined,
            role.RolePermissions.Select(p => p.PermissionKey).OrderBy(k => k).ToList(),
            role.BaseRoleId, baseRoleName, role.MaxBackdatedVoucherDays, role.BackdatedVoucherCutoffDate,
            effectivePermissions.OrderBy(k => k).ToList(),
            role.AllowSaveReportViews, role.AllowDeleteReportViews, role.AllowManageWhatsAppNumbers, role.SetPrintVoucherBeforeSaving, role.AllowOverrideTaxDetails, role.ExcludeOnAccountBillAllocations, role.AllowCompanyConnect, role.UseRemoteAuth,
            role.SecurityRules.OrderBy(s => s.SortOrder).Select(s => new RoleSecurityRuleDto(s.RuleType, s.AccessType, s.Facility, SecurityFacilitiesCatalog.Find(s.Facility)?.Name ?? s.Facility, s.SortOrder)).ToList(),
            role.AllowedReportKeys.Select(k => k.ReportKey).OrderBy(k => k).ToList());
    }
}
