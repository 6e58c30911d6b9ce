/*
 * Defines the request for a company's sales-account ledger, answered with a LedgerDto, and
 * validates that the company id is supplied.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Ledgers.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Ledgers.Commands;

public record EnsureSalesAccountLedgerCommand(Guid CompanyId)
    : IRequest<LedgerDto>, ICompanyScopedRequest;

public class EnsureSalesAccountLedgerCommandValidator
    : AbstractValidator<EnsureSalesAccountLedgerCommand>
{
    public EnsureSalesAccountLedgerCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, so a default company id fails validation.
        RuleFor(x => x.CompanyId).NotEmpty();
    }
}
