/*
 * Defines the command to save a custom report and the FluentValidation rules it must pass.
 */
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Designer.Reports;

public record SaveCustomReportCommand(
    Guid CompanyId,
    Guid? ReportId,
    string Name,
    string? Description,
    string DefinitionJson) : IRequest<CustomReportDto>, BranoRel.Application.Common.Interfaces.ICompanyScopedRequest;

public class SaveCustomReportCommandValidator : AbstractValidator<SaveCustomReportCommand>
{
    public SaveCustomReportCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty.
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(120);
        // A null Description passes; only its length is limited.
        RuleFor(x => x.Description).MaximumLength(500);
        // Only emptiness is checked here; CustomReportRules.Checked applies the size, parse and
        // engine checks.
        RuleFor(x => x.DefinitionJson).NotEmpty();
    }
}
