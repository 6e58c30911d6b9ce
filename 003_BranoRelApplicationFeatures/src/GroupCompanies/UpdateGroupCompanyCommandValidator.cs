/*
 * Rejects an update command before it reaches the handler when the group id is empty, the name is
 * empty or longer than 300 characters, or the company id list is null.
 */
using FluentValidation;

namespace BranoRel.Application.Features.GroupCompanies;

public class UpdateGroupCompanyCommandValidator : AbstractValidator<UpdateGroupCompanyCommand>
{
    public UpdateGroupCompanyCommandValidator()
    {
        RuleFor(x => x.GroupId).NotEmpty();

        RuleFor(x => x.Name)
            .NotEmpty()
            .WithMessage("Enter a name for the group company.")
            .MaximumLength(300)
            .WithMessage($"The name can be at most {300} characters.");

        RuleFor(x => x.CompanyIds)
            .NotNull()
            .WithMessage($"Choose at least {2} different companies for the group.");
    }
}
