/*
 * Declares the request to create a cost centre under a cost category, optionally below a parent
 * centre, with a validator for its required fields.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.CostCentres.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.CostCentres.Commands;

public record CreateCostCentreCommand(
    Guid CompanyId,
    string Name,
    Guid CostCategoryId,
    Guid? ParentCostCentreId)
    : IRequest<CostCentreDto>, ICompanyScopedRequest;

public class CreateCostCentreCommandValidator : AbstractValidator<CreateCostCentreCommand>
{
    public CreateCostCentreCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        // ParentCostCentreId has no rule, so a null value passes validation.
        RuleFor(x => x.CostCategoryId).NotEmpty();
    }
}
