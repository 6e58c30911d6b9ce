/*
 * Declares the request for a company's TDS payable ledger and validates that it names a company.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.Ledgers.Dtos;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Ledgers.Commands;

public record EnsureTdsPayableLedgerCommand(Guid CompanyId) : IRequest<LedgerDto>, ICompanyScopedRequest;

public class EnsureTdsPayableLedgerCommandValidator : AbstractValidator<EnsureTdsPayableLedgerCommand>
{
    public EnsureTdsPayableLedgerCommandValidator()
    {
        // NotEmpty rejects Guid.Empty, so a request without a company id fails validation.
        RuleFor(x => x.CompanyId).NotEmpty();
    }
}
