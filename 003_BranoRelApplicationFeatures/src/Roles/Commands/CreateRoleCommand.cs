/*
 * Defines the request for creating a role and the FluentValidation rules it must pass; the record
 * is a MediatR request answered with a RoleDto. Optional settings take defaults in the record
 * itself, so callers can send only a name and description.
 */
using BranoRel.Application.Features.Roles.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Roles.Commands;

/// <summary>
/// Flags left out take these defaults: saving and deleting report views are on, every other flag is
/// off.
/// </summary>
public record CreateRoleCommand(
    string       Name,
    string       Description,
    List<string>? PermissionKeys                = null,
    Guid?        BaseRoleId                     = null,
    int?         MaxBackdatedVoucherDays        = null,
    DateOnly?    BackdatedVoucherCutoffDate     = null,
    bool         AllowSaveReportViews           = true,
    bool         AllowDeleteReportViews         = true,
    bool         AllowManageWhatsAppNumbers     = false,
    bool         SetPrintVoucherBeforeSaving    = false,
    bool         AllowOverrideTaxDetails        = false,
    bool         ExcludeOnAccountBillAllocations = false,
    bool         AllowCompanyConnect            = false,
    bool         UseRemoteAuth                  = false,
    List<RoleSecurityRuleDto>? SecurityRules    = null,
    List<string>? AllowedReportKeys             = null
) : IRequest<RoleDto>;

public class CreateRoleCommandValidator : AbstractValidator<CreateRoleCommand>
{
    public CreateRoleCommandValidator()
    {
        RuleFor(x => x.Name).NotEmpty().MaximumLength(100);
        RuleFor(x => x.Description).MaximumLength(500);
        // A null list is swapped for an empty one, so leaving keys out passes; each given key must
        // be in the permission catalogue, and errors are reported under PermissionKeys.
        RuleForEach(x => x.PermissionKeys ?? new List<string>())
            .Must(k => Shared.Constants.Permissions.All.Contains(k)).WithMessage("'{PropertyValue}' is not a recognised permission key.").OverridePropertyName(nameof(CreateRoleCommand.PermissionKeys));
        RuleForEach(x => x.AllowedReportKeys ?? new List<string>())
            .Must(k => Roles.Common.ReportKeysCatalog.Exists(k)).WithMessage("'{PropertyValue}' is not a recognised report key.").OverridePropertyName(nameof(CreateRoleCommand.AllowedReportKeys));
        // Null skips this rule; 0 passes and -1 fails.
        RuleFor(x => x.MaxBackdatedVoucherDays)
            .GreaterThanOrEqualTo(0)
            .When(x => x.MaxBackdatedVoucherDays.HasValue)
            .WithMessage("Days allowed for back dated vouchers cannot be negative.");
    }
}
