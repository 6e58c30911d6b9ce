/*
 * Carries a request to change an application role's name, description, permission keys, base role,
 * backdating limits, feature flags, security rules and report keys, and checks its shape through
 * FluentValidation. The record goes through MediatR and returns a RoleDto. The validator rejects
 * bad identifiers, lengths and unknown keys before any handler reads the values.
 */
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
        // NotEmpty on a Guid rejects Guid.Empty.
        RuleFor(x => x.RoleId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(100);
        // Description has only a length cap, so an empty description passes.
        RuleFor(x => x.Description).MaximumLength(500);
        // A null list becomes an empty one, so it yields no errors. OverridePropertyName is needed
        // because the rule's expression is not a plain member access. Each failure message shows
        // the rejected key.
        RuleForEach(x => x.PermissionKeys ?? new()).Must(k => Permissions.All.Contains(k))
            .WithMessage("'{PropertyValue}' is not a recognised permission key.").OverridePropertyName(nameof(UpdateRoleCommand.PermissionKeys));
        RuleForEach(x => x.AllowedReportKeys ?? new()).Must(k => ReportKeysCatalog.Exists(k))
            .WithMessage("'{PropertyValue}' is not a recognised report key.").OverridePropertyName(nameof(UpdateRoleCommand.AllowedReportKeys));
        // Null skips the check. Zero passes and -1 fails.
        RuleFor(x => x.MaxBackdatedVoucherDays)
            .GreaterThanOrEqualTo(0)
            .When(x => x.MaxBackdatedVoucherDays.HasValue)
            .WithMessage("Days allowed for back dated vouchers cannot be negative.");
        // This rule is on the whole object because it compares two properties. A null BaseRoleId
        // never equals RoleId, so it passes.
        RuleFor(x => x).Must(x => x.BaseRoleId != x.RoleId)
            .WithMessage("A role cannot use itself as its base role.");
    }
}
