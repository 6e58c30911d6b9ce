/*
 * Carries a company-scoped request to save a print layout, answered with a PrintLayoutDto, and a
 * FluentValidation validator that rejects an empty company id, name, kind or layout JSON, or a
 * name over 120 characters.
 */
using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// Save a layout (create, or re-save under the same id).
/// </summary>
public record SavePrintLayoutCommand(
    Guid CompanyId,
    Guid? LayoutId,
    string Name,
    string Kind,
    string LayoutJson,
    bool IsActive = true,
    bool Replace = false) : IRequest<PrintLayoutDto>, ICompanyScopedRequest;

public class SavePrintLayoutCommandValidator : AbstractValidator<SavePrintLayoutCommand>
{
    public SavePrintLayoutCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty.
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(120);
        RuleFor(x => x.Kind).NotEmpty();
        RuleFor(x => x.LayoutJson).NotEmpty();
    }
}
