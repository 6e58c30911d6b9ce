using BranoRel.Application.Features.Auth;
using BranoRel.Application.Features.Users.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Users.Commands;

/// <summary>
/// Updates a user's profile (name, ACTIVE status, roles, companies, phone). Password is handled separately.
/// </summary>
public record UpdateUserCommand(
    Guid UserId,
    string FullName,
    List<Guid> RoleIds,
    List<Guid> CompanyIds,
    bool IsActive,
    string? PhoneNumber = null) : IRequest<UserDto>;

/// <summary>
/// Null role or company lists are rejected, while empty lists pass.
/// </summary>
public class UpdateUserCommandValidator : AbstractValidator<UpdateUserCommand>
{
    public UpdateUserCommandValidator()
    {
        RuleFor(x => x.UserId).NotEmpty();
        RuleFor(x => x.FullName).NotEmpty().MaximumLength(200);
        RuleFor(x => x.RoleIds).NotNull();
        RuleFor(x => x.CompanyIds).NotNull();

        // Optional on update. If supplied, it must hold 10 to 13 digits — a 10-digit mobile with or
        // without the +91 / 91 prefix.
        When(x => !string.IsNullOrWhiteSpace(x.PhoneNumber), () =>
            RuleFor(x => x.PhoneNumber).Must(p =>
            {
                // Only the digit count is checked, so 13 digits of any kind pass; a
                // whitespace-only number skips the rule entirely.
                var national = PhoneNumbers.Digits(p);   // digits only — no +/spaces/dashes
                return national.Length is >= 10 and <= 13;
            }).WithMessage("Enter a 10-digit mobile number (with or without +91)."));
    }
}
