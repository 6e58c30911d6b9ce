/*
 * Loads every role with its permissions, security rules and allowed report keys, ordered by name,
 * then maps each to a RoleDto. A dictionary of all loaded roles by id lets each role look up its
 * base role's name and resolve effective permissions through SecurityRuleEvaluator, so the full
 * set is loaded before mapping. Permission keys, effective permissions and report keys come out
 * sorted; security rules follow SortOrder.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Roles.Common;
using BranoRel.Application.Features.Roles.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Roles.Queries;

public record GetRolesQuery : IRequest<IReadOnlyList<RoleDto>>;

public class GetRolesQueryHandler : IRequestHandler<GetRolesQuery, IReadOnlyList<RoleDto>>
{
    private readonly IApplicationDbContext _db;

    public GetRolesQueryHandler(IApplicationDbContext db) => _db = db;

    /// <summary>
    /// A BaseRoleId with no matching loaded role yields a null base-role name instead of throwing,
    /// and a rule whose Facility is not in SecurityFacilitiesCatalog shows the raw facility string
    /// as its name.
    /// </summary>
    public async Task<IReadOnlyList<RoleDto>> Handle(GetRolesQuery request, CancellationToken cancellationToken)
    {
        // Mapping reads these three collections in memory after ToListAsync, so each needs its
        // Include here.
        var roles = await _db.Roles
            .Include(r => r.RolePermissions)
            .Include(r => r.SecurityRules)
            .Include(r => r.AllowedReportKeys)
            .OrderBy(r => r.Name)
            .ToListAsync(cancellationToken);

        // Roles by id, for base-role names and effective permission resolution.
        var rolesById = roles.ToDictionary(r => r.Id);

        // DTOs are built purely from the loaded entities.
        return roles.Select(r => new RoleDto(
            r.Id,
            r.Name,
            r.Description,
            r.IsSystemDefined,
            r.RolePermissions.Select(p => p.PermissionKey).OrderBy(k => k).ToList(),
            r.BaseRoleId,
            r.BaseRoleId.HasValue ? rolesById.GetValueOrDefault(r.BaseRoleId.Value)?.Name : null,
            r.MaxBackdatedVoucherDays,
            r.BackdatedVoucherCutoffDate,
            SecurityRuleEvaluator.ResolveEffectivePermissions(r.Id, rolesById)
                .OrderBy(k => k).ToList(),
            r.AllowSaveReportViews,
            r.AllowDeleteReportViews,
            r.AllowManageWhatsAppNumbers,
            r.SetPrintVoucherBeforeSaving,
            r.AllowOverrideTaxDetails,
            r.ExcludeOnAccountBillAllocations,
            r.AllowCompanyConnect,
            r.UseRemoteAuth,
            r.SecurityRules.OrderBy(s => s.SortOrder).Select(s =>
                new RoleSecurityRuleDto(s.RuleType, s.AccessType, s.Facility,
                    SecurityFacilitiesCatalog.Find(s.Facility)?.Name ?? s.Facility, s.SortOrder)).ToList(),
            r.AllowedReportKeys.Select(k => k.ReportKey).OrderBy(k => k).ToList()
        )).ToList();
    }
}
