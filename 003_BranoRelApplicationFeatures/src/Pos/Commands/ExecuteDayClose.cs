using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Pos.Common;
using BranoRel.Application.Features.Pos.Dtos;
using BranoRel.Domain.Entities.Pos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Pos.Commands;

public record ExecuteDayCloseCommand(
    Guid CompanyId,
    DateOnly Date,
    string ClosedBy,
    decimal CashHandoverOrBankDeposit,
    decimal ClosingCashCarriedForward,
    string? Remarks = null) : IRequest<CashDayCloseDto>, ICompanyScopedRequest;

public class ExecuteDayCloseCommandValidator : AbstractValidator<ExecuteDayCloseCommand>
{
    public ExecuteDayCloseCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // ClosedBy must be non-empty and at most 150 characters.
        RuleFor(x => x.ClosedBy).NotEmpty().MaximumLength(150);
        // Both amounts may be zero but not negative; no rule here ties either one to the day's
        // takings.
        RuleFor(x => x.CashHandoverOrBankDeposit).GreaterThanOrEqualTo(0m);
        RuleFor(x => x.ClosingCashCarriedForward).GreaterThanOrEqualTo(0m);
    }
}
