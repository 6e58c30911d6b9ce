using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Ledgers.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Payments.Commands;

/// <summary>
/// Ensures the company has an online payments gateway ledger and returns it.
/// </summary>
public record EnsureOnlinePaymentsGatewayLedgerCommand(
    Guid CompanyId
) : IRequest<LedgerDto>, ICompanyScopedRequest;

public class EnsureOnlinePaymentsGatewayLedgerCommandValidator : AbstractValidator<EnsureOnlinePaymentsGatewayLedgerCommand>
{
    public EnsureOnlinePaymentsGatewayLedgerCommandValidator()
    {
        // NotEmpty rejects Guid.Empty, so a request without a real company id fails validation
        // instead of reaching the company-scoped handler.
        RuleFor(x => x.CompanyId).NotEmpty();
    }
}
