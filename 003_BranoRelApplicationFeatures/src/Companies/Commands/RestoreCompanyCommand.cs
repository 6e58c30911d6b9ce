using MediatR;
using BranoRel.Application.Features.Companies.Dtos;
using FluentValidation;

namespace BranoRel.Application.Features.Companies.Commands;

/// <summary>
/// Command to restore a company based on an encrypted backup payload.
/// </summary>
public record RestoreCompanyCommand(
    string BackupPayload,
    string Password = "connect",
    string? TargetCompanyName = null) : IRequest<RestoreCompanyResultDto>;

/// <summary>
/// Validates restore requests before the handler runs; only the payload is checked, so Password and
/// TargetCompanyName pass through as given.
/// </summary>
public class RestoreCompanyCommandValidator : AbstractValidator<RestoreCompanyCommand>
{
    public RestoreCompanyCommandValidator()
    {
        // NotEmpty rejects null, empty and whitespace-only payloads.
        RuleFor(x => x.BackupPayload)
            .NotEmpty()
            .WithMessage("Backup file payload is required.");
    }
}
