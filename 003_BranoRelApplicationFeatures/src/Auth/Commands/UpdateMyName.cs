using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Auth.Commands;

/// <summary>
/// Lets a signed-in user change the name on their own account.
/// </summary>
public record UpdateMyNameCommand(string FullName) : IRequest<string>;

/// <summary>
/// Null and whitespace fail the first rule; the second rule lets null through so that case gets
/// only one message.
/// </summary>
public class UpdateMyNameCommandValidator : AbstractValidator<UpdateMyNameCommand>
{
    public UpdateMyNameCommandValidator()
    {
        // Length is measured after trimming, so "  A " counts as 1 character and fails.
        RuleFor(x => x.FullName)
            .Must(n => !string.IsNullOrWhiteSpace(n)).WithMessage("Enter the name.")
            .Must(n => n is null || (n.Trim().Length >= 2 && n.Trim().Length <= 200))
            .WithMessage("The name must be 2 to 200 characters.");
    }
}
