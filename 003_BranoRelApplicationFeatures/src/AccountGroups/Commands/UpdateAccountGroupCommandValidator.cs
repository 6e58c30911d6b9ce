/*
 * Validation rules for the update command: both IDs must be non-empty GUIDs, and Name must be
 * non-blank and at most 200 characters; other fields go unchecked.
 */
using FluentValidation;

namespace BranoRel.Application.Features.AccountGroups.Commands;

public class UpdateAccountGroupCommandValidator : AbstractValidator<UpdateAccountGroupCommand>
{
    public UpdateAccountGroupCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.AccountGroupId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
    }
}
