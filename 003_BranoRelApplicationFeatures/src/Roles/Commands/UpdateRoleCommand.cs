using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Roles.Common;
using BranoRel.Application.Features.Roles.Dtos;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Roles.Commands;

/// <summary>
/// Renames an APPLICATION role (<see cref="Domain.Entities.Identity.ApplicationRole"/>) and/or replaces
/// its permission set wholesale (<see cref="PermissionKeys"/> - send all the keys that should remain).
/// Built-in roles (<c>Platform.SuperAdmin</c>, <c>Platform.Manager</c>, <c>Platform.Employee</c>) are refused - their grants
/// are owned by the Permission Matrix's global default, and <c>Platform.SuperAdmin</c> additionally has
/// everything regardless (see <see cref="Domain.Services.RolePermissionCatalog"/>).
/// </summary>
public record UpdateRoleCommand(
    Guid RoleId,
    string Name,
    string Description,
    List<string>? PermissionKeys = null,
    Guid? BaseRoleId = null,
    int? MaxBackdatedVoucherDays = null,
    DateOnly? BackdatedVoucherCutoffDate = null,
    bool AllowSaveReportViews = true,
    bool AllowDeleteReportViews = true,
    bool AllowManageWhatsAppNumbers = false,
    bool SetPrintVoucherBeforeSaving = false,
    bool AllowOverrideTaxDetails = false,
    bool ExcludeOnAccountBillAllocations = false,
    bool AllowCompanyConnect = false,
    bool UseRemoteAuth = false,
    List<RoleSecurityRuleDto>? SecurityRules = null,
    List<string>? AllowedReportKeys = null) : IRequest<RoleDto>;

public class UpdateRoleCommandValidator : AbstractValidator<UpdateRoleCommand>
{
    public UpdateRoleCommandValidator()
    {
        RuleFor(x => x.RoleId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(100);
        RuleFor(x => x.Description).MaximumLength(500);
        // A null list is treated as empty, so sending no keys passes and removes every grant from
        // the role.
        RuleForEach(x => x.PermissionKeys ?? new()).Must(k => Permissions.All.Contains(k))
            .WithMessage("'{PropertyValue}' is not a recognised permission key.");
        RuleForEach(x => x.AllowedReportKeys ?? new()).Must(k => ReportKeysCatalog.Exists(k))
            .WithMessage("'{PropertyValue}' is not a recognised report key.");
        // A null value skips this check; zero is allowed.
        RuleFor(x => x.MaxBackdatedVoucherDays)
            .GreaterThanOrEqualTo(0)
            .When(x => x.MaxBackdatedVoucherDays.HasValue)
            .WithMessage("Days allowed for back dated vouchers cannot be negative.");
        // Only direct self-reference is refused; a longer loop through other roles is not checked
        // here.
        RuleFor(x => x).Must(x => x.BaseRoleId != x.RoleId)
            .WithMessage("A role cannot use itself as its base role.");
    }
}

public class UpdateRoleCommandHandler : IRequestHandler<UpdateRoleCommand, RoleDto>
{
    private readonly IApplicationDbContext _db;

    public UpdateRoleCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<RoleDto> Handle(UpdateRoleCommand request, CancellationToken cancellationToken)
    {
        var role = await _db.Roles
                       .FirstOrDefaultAsync(r => r.Id == request.RoleId, cancellationToken)
                   ?? throw new NotFoundException(nameof(ApplicationRole), request.RoleId);

        if (role.IsSystemDefined)
            throw new ConflictException(
                $"'{role.Name}' is a built-in system role. Its permissions are managed via the Permission Matrix (global default) instead; to grant it more or less access, change that matrix rather than this role.");

        // Guard a duplicate name within the new base role (mirrors CreateRoleCommandHandler) - the
        // unique (NormalizedName, BaseRoleId) filtered index would otherwise surface as a raw DB error.
        var normalizedName = request.Name.Trim().ToUpperInvariant();
        // The match uses the requested BaseRoleId, not the current one, so changing base roles can
        // clash with a sibling under the new base. A null BaseRoleId compares against top-level
        // roles. The role itself is excluded, so saving without a rename passes.
        var nameTaken = await _db.Roles
            .AnyAsync(r =>
                r.BaseRoleId == request.BaseRoleId && r.NormalizedName == normalizedName &&
                r.Id != request.RoleId, cancellationToken);
        if (nameTaken)
            throw new ConflictException($"A role named '{request.Name.Trim()}' already exists.");

        // Replace the whole grant set: drop this role's current rows (applied plus any not-yet-applied
        // request rows) and write the new one - no diffing needed.
        var existing = await _db.RolePermissions
            .Where(rp => rp.RoleId == request.RoleId)
            .ToListAsync(cancellationToken);
        _db.RolePermissions.RemoveRange(existing);

        // Duplicate keys in the request are not removed, so each copy adds its own row.
        foreach (var key in request.PermissionKeys ?? new())
        {
            _db.RolePermissions.Add(new ApplicationRolePermission
            {
                Id = Guid.NewGuid(),
                RoleId = request.RoleId,
                ResourceName = key,
                CanManage = true,
                ApplyForChildRoles = true,
                CreatedBy = "system"
            });
        }

        role.Name = request.Name.Trim();
        // This must use the same trim and upper-invariant rule as the duplicate check above.
        // Otherwise "sales " and "SALES" could both pass and then collide on the unique index.
        role.NormalizedName = request.Name.Trim().ToUpperInvariant();
        role.Description = request.Description.Trim();
        role.BaseRoleId = request.BaseRoleId;
        role.MaxBackdatedVoucherDays = request.MaxBackdatedVoucherDays;
        role.BackdatedVoucherCutoffDate = request.BackdatedVoucherCutoffDate;
        role.AllowSaveReportViews = request.AllowSaveReportViews;
        role.AllowDeleteReportViews = request.AllowDeleteReportViews;
        role.AllowManageWhatsAppNumbers = request.AllowManageWhatsAppNumbers;
        role.SetPrintVoucherBeforeSaving = request.SetPrintVoucherBeforeSaving;
        role.AllowOverrideTaxDetails = request.AllowOverrideTaxDetails;
        role.ExcludeOnAccountBillAllocations = request.ExcludeOnAccountBillAllocations;
        role.AllowCompanyConnect = request.AllowCompanyConnect;
        role.UseRemoteAuth = request.UseRemoteAuth;

        // Replace the whole report allow-list wholesale (mirrors the permission-key write above) -
        // the UI sends the complete set; unknown keys are already rejected by the validator.
        _db.RoleReportPermissions.RemoveRange(await _db.RoleReportPermissions
            .Where(rp => rp.RoleId == request.RoleId)
            .ToListAsync(cancellationToken));
        foreach (var key in request.AllowedReportKeys ?? new())
        {
            _db.RoleReportPermissions.Add(new ApplicationRoleReportPermission
            {
                Id = Guid.NewGuid(),
                RoleId = request.RoleId,
                ReportKey = key.Trim().ToLowerInvariant(),
                CreatedBy = "system"
            });
        }

        // Replace this role's complex dimension-range rules wholesale.
        _db.RoleSecurityRules.RemoveRange(await _db.RoleSecurityRules
            .Where(sr => sr.RoleId == request.RoleId)
            .ToListAsync(cancellationToken));
        // A rule keeps only records that have both a dimension name and a type. Any type other
        // than "Exclude" (ignoring case) becomes "Include". Blank range values and criteria become
        // null, and blank id entries are dropped. A rule whose records are all blank is still
        // stored, with no records.
        foreach (var rule in request.SecurityRules ?? [])
        {
            _db.RoleSecurityRules.Add(new ApplicationRoleSecurityRule
            {
                Id = Guid.NewGuid(),
                RoleId = request.RoleId,
                Name = rule.Name.Trim(),
                Records = rule.Records
                    .Where(r => !string.IsNullOrWhiteSpace(r.DimensionName) && !string.IsNullOrWhiteSpace(r.Type))
                    .Select(r => new ApplicationRoleSecurityRuleRecord
                    {
                        Id = Guid.NewGuid(),
                        DimensionName = r.DimensionName.Trim(),
                        Type = string.Equals(r.Type, "Exclude", StringComparison.OrdinalIgnoreCase) ? "Exclude" : "Include",
                        FromValue = string.IsNullOrWhiteSpace(r.FromValue) ? null : r.FromValue.Trim(),
                        ToValue = string.IsNullOrWhiteSpace(r.ToValue) ? null : r.ToValue.Trim(),
                        IdList = r.IdList.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).ToList(),
                        Criteria = string.IsNullOrWhiteSpace(r.Criteria) ? null : r.Criteria.Trim()
                    })
                    .ToList(),
                CreatedBy = "system"
            });
        }

        // Every removal and insert above is written in this single save. If it fails, the old
        // permissions, reports and rules stay as they were.
        await _db.SaveChangesAsync(cancellationToken);

        // The count and list come from the request, not from rows read back, so duplicate keys are
        // counted twice.
        var permissions = request.PermissionKeys ?? [];

        // The base role name is read with a separate synchronous query after saving. It is null
        // when there is no base role.
        return new RoleDto(role.Id, role.Name, role.Description, role.IsSystemDefined, permissions.Count,
            permissions, role.BaseRoleId, _db.Roles.Where(r => r.Id == role.BaseRoleId).Select(r => (string?)r.Name).FirstOrDefault(),
            role.MaxBackdatedVoucherDays, role.BackdatedVoucherCutoffDate, role.AllowSaveReportViews,
            role.AllowDeleteReportViews, role.AllowManageWhatsAppNumbers, role.SetPrintVoucherBeforeSaving,
            role.AllowOverrideTaxDetails, role.ExcludeOnAccountBillAllocations, role.AllowCompanyConnect, role.UseRemoteAuth);
    }
}
