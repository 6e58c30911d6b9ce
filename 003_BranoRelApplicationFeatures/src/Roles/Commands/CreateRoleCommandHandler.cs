/*
 * Creates a role from a CreateRoleCommand and returns it as a RoleDto. Handle rejects a live
 * duplicate name, frees the name from soft-deleted roles, and resolves the optional base role. It
 * then picks the permission set, checks it against the current user's grants, and applies report
 * keys, policies and security rules. It saves once, then reloads every role to compute the
 * effective permissions returned in the DTO.
 */
using BranoRel.Application.Features.Roles;
using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Application.Features.Roles.Dtos;
using BranoRel.Application.Features.Roles.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Roles.Commands;

public class CreateRoleCommandHandler : IRequestHandler<CreateRoleCommand, RoleDto>
{
    private readonly IApplicationDbContext _db;
    /// <summary>
    /// Optional; when no current-user service is injected, the grant check in Handle is skipped
    /// entirely.
    /// </summary>
    private readonly ICurrentUserService? _user;

    public CreateRoleCommandHandler(IApplicationDbContext db, ICurrentUserService? user = null)
    {
        _db = db;
        _user = user;
    }

    public async Task<RoleDto> Handle(CreateRoleCommand request, CancellationToken cancellationToken)
    {
        // Only the incoming name is trimmed, so "Admin " matches a stored "admin", but stored
        // names are compared as they are.
        var nameInUse = await _db.Roles.AnyAsync(r => r.Name.ToLower() == request.Name.Trim().ToLower(), cancellationToken);
        if (nameInUse)
            throw new ConflictException($"A role named '{request.Name}' already exists.");

        // Soft-deleted roles keep their name on disk for audit clarity, so free
        // theirs up before this one claims the same name — otherwise the save
        // collides with the (disabled) unique index.
        await RoleNames.FreeFromDeletedRolesAsync(_db, request.Name, cancellationToken);

        ApplicationRole? baseRole = null;
        // A supplied id that matches no role throws NotFoundException instead of silently creating
        // a role with no base.
        if (request.BaseRoleId is Guid baseRoleId)
        {
            baseRole = await _db.Roles.FirstOrDefaultAsync(r => r.Id == request.BaseRoleId.Value, cancellationToken)
                       ?? throw new NotFoundException(nameof(ApplicationRole), request.BaseRoleId.Value);
        }

        var role = new ApplicationRole(request.Name, request.Description, false);
        // Chooses the permissions. An explicit list wins, even an empty one. Otherwise the base
        // role's own keys are reloaded with RolePermissions included. With neither, every key in
        // Permissions.All is granted.
        var permissionKeys = request.PermissionKeys ?? (baseRole is null
            ? Permissions.All.ToList()
            : (await _db.Roles
                .Include(r => r.RolePermissions)
                .FirstOrDefaultAsync(r => r.Id == baseRole.Id, cancellationToken))?
                .RolePermissions
                .Select(p => p.PermissionKey)
                .ToList() ?? []);

        // You can never grant beyond your own entitlements: attaching a base role bundles
        // its permissions, and the named columns (plus system roles) carry implicit Full.
        if (_user is not null)
        {
            // The base role's effective set is computed from every role and its permissions, then
            // added to the requested keys. This way, attaching a base role cannot slip in
            // permissions the user could not grant directly.
            var baseEffective = baseRole is null
                ? (IEnumerable<string>)[]
                : RoleGrantGuard.Effective(baseRole.Id,
                    await _db.Roles.Include(r => r.RolePermissions).ToDictionaryAsync(r => r.Id, cancellationToken));
            RoleGrantGuard.EnsureCanGrant(_user, [], permissionKeys.Concat(baseEffective), "a role");
        }

        // Distinct keeps a repeated key from being granted twice; report keys are de-duplicated
        // the same way below.
        foreach (var permissionKey in permissionKeys.Distinct())
            role.GrantPermission(permissionKey);

        if (request.AllowedReportKeys is not null)
            foreach (var key in request.AllowedReportKeys.Distinct())
                role.AllowReportKey(key);
        role.SetBaseRole(baseRole?.Id);
        role.SetBackdatedVoucherPolicy(request.MaxBackdatedVoucherDays, request.BackdatedVoucherCutoffDate);
        role.SetSecurityPolicies(request.AllowSaveReportViews, request.AllowDeleteReportViews, request.AllowManageWhatsAppNumbers,
            request.SetPrintVoucherBeforeSaving, request.AllowOverrideTaxDetails, request.ExcludeOnAccountBillAllocations,
            request.AllowCompanyConnect, request.UseRemoteAuth);
        if (request.SecurityRules is not null && request.SecurityRules.Count > 0)
        {
            // Blank facilities are dropped before Select, so the fallback order counts only kept
            // rules. For example, [A(0), blank, B(5), C(0)] becomes A=1, B=5, C=3.
            var rules = request.SecurityRules
                .Where(s => !string.IsNullOrWhiteSpace(s.Facility))
                .Select((s, idx) => new RoleSecurityRule(role.Id, s.RuleType, s.AccessType, s.Facility,
                    s.SortOrder > 0 ? s.SortOrder : idx + 1))
                .ToList();
            role.SetSecurityRules(rules);
        }

        _db.Roles.Add(role);
        // Saving comes first because the effective-permission step below reads roles from the
        // database, and it must see the new role.
        await _db.SaveChangesAsync(cancellationToken);

        // Precise predefined set: Deny wins over Allow, so the role's own
        // counter-rules are enough to compute these.
        var all = await LoadAllRolesByIdAsync(cancellationToken);
        // The result combines the role's own rules with its base role's rules from the full role
        // map.
        var predefined = SecurityRuleEvaluator.ResolveEffectivePermissions(role.Id, all).ToList();

        // Permission, predefined and report-key lists are sorted by key, and rules by SortOrder. A
        // facility missing from the catalog shows its raw key as its name.
        return new RoleDto(
            role.Id,
            role.Name,
            role.Description,
            role.IsSystemDefined,
            role.RolePermissions.Select(p => p.PermissionKey).OrderBy(k => k).ToList(),
            role.BaseRoleId,
            baseRole?.Name,
            role.MaxBackdatedVoucherDays,
            role.BackdatedVoucherCutoffDate,
            predefined.OrderBy(k => k).ToList(),
            role.AllowSaveReportViews,
            role.AllowDeleteReportViews,
            role.AllowManageWhatsAppNumbers,
            role.SetPrintVoucherBeforeSaving,
            role.AllowOverrideTaxDetails,
            role.ExcludeOnAccountBillAllocations,
            role.AllowCompanyConnect,
            role.UseRemoteAuth,
            role.SecurityRules
                .OrderBy(s => s.SortOrder)
                .Select(s => new RoleSecurityRuleDto(s.RuleType, s.AccessType, s.Facility,
                    SecurityFacilitiesCatalog.Find(s.Facility)?.Name ?? s.Facility, s.SortOrder))
                .ToList(),
            role.AllowedReportKeys.Select(k => k.ReportKey).OrderBy(k => k).ToList());
    }

    /// <summary>
    /// Loads every role with its permissions and security rules into a map keyed by Id, so the
    /// evaluator can look up any role by its id.
    /// </summary>
    private async Task<Dictionary<Guid, ApplicationRole>> LoadAllRolesByIdAsync(CancellationToken cancellationToken)
    {
        return (await _db.Roles
            .Include(r => r.RolePermissions)
            .Include(r => r.SecurityRules)
            .ToListAsync(cancellationToken))
            .ToDictionary(r => r.Id);
    }
}
