/*
 * Request to set whether the party portal enforces credit limits strictly for one company; it is
 * marked company-scoped.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PartyPortal.Common;
using BranoRel.Application.Features.PartyPortal.Dtos;
using MediatR;
using FluentValidation;

namespace BranoRel.Application.Features.PartyPortal.Commands;

/// <summary>Saves the company-level party-portal order settings. Idempotent upsert.</summary>
public record UpdatePartyOrderSettingCommand(
    Guid CompanyId,
    bool StrictCreditLimitEnforcement)
    : IRequest<PartyOrderSettingDto>, ICompanyScopedRequest;

public class UpdatePartyOrderSettingCommandValidator : AbstractValidator<UpdatePartyOrderSettingCommand>
{
    public UpdatePartyOrderSettingCommandValidator()
    {
        // Only an empty Guid is rejected; the flag needs no rule because both values are valid.
        RuleFor(x => x.CompanyId).NotEmpty();
    }
}
