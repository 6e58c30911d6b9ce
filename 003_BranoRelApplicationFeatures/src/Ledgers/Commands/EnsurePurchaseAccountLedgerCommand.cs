/*
 * Declares the company-scoped request for the Purchase Account ledger, returning a LedgerDto, and
 * validates its company id.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Ledgers.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Ledgers.Commands;

/// <summary>
/// Requests the <c>Purchase Account</c> ledger for a company.
/// </summary>
public record EnsurePurchaseAccountLedgerCommand(Guid CompanyId) : IRequest<LedgerDto>, ICompanyScopedRequest;

public class EnsurePurchaseAccountLedgerCommandValidator : AbstractValidator<EnsurePurchaseAccountLedgerCommand>
{
    public EnsurePurchaseAccountLedgerCommandValidator()
    {
        // NotEmpty rejects Guid.Empty, so a default company id fails validation.
        RuleFor(x => x.CompanyId).NotEmpty();
    }
}
