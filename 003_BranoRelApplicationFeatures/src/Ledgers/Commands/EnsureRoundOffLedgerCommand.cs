/*
 * Defines the request to ensure a company's round-off ledger, which returns a LedgerDto, along
 * with a validator that rejects an empty company Id.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Ledgers.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Ledgers.Commands;

public record EnsureRoundOffLedgerCommand(Guid CompanyId) : IRequest<LedgerDto>, ICompanyScopedRequest;

public class EnsureRoundOffLedgerCommandValidator : AbstractValidator<EnsureRoundOffLedgerCommand>
{
    public EnsureRoundOffLedgerCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
    }
}
