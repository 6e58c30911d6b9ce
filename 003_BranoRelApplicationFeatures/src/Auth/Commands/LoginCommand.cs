/*
 * Carries a login request through MediatR to a handler returning AuthResultDto, with a
 * FluentValidation validator requiring a login key and a password.
 */
using BranoRel.Application.Features.Auth.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Auth.Commands;

public record LoginCommand(
    string Email, 
    string Password,
    string? DeviceInfo = null,
    string? Identifier = null,
    string? Username = null,
    string? MobileDeviceId = null,
    string? MobileDeviceName = null
) : IRequest<AuthResultDto>
{
    public string EffectiveIdentifier => 
        !string.IsNullOrWhiteSpace(Identifier) ? Identifier.Trim() :
        (!string.IsNullOrWhiteSpace(Email) ? Email.Trim() :
        (!string.IsNullOrWhiteSpace(Username) ? Username.Trim() : string.Empty));
}

public class LoginCommandValidator : AbstractValidator<LoginCommand>
{
    public LoginCommandValidator()
    {
        // Checking the derived key lets a request carrying only Username pass.
        RuleFor(x => x.EffectiveIdentifier).NotEmpty().WithMessage("Email, Username, or Mobile Number is required.");
        RuleFor(x => x.Password).NotEmpty().WithMessage("Password or PIN is required.");
    }
}
