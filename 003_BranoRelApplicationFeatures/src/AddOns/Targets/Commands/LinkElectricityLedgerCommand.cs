using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.AddOns.Targets.Commands;

/// <summary>
/// Links (or unlinks) an electricity ledger to a MonthlyTarget record.
/// If no target record exists for this Year+Month, one is created with zero quantity/value
/// so the electricity link is preserved.
/// </summary>
public record LinkElectricityLedgerCommand(
    Guid     CompanyId,
    int      Year,
    int      Month,
    Guid?    ElectricityLedgerId,
    bool     ApplyToAllMonthsInYear = true) : IRequest<bool>, ICompanyScopedRequest;

public class LinkElectricityLedgerCommandValidator : AbstractValidator<LinkElectricityLedgerCommand>
{
    public LinkElectricityLedgerCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // Year is bounded to 2000–2100. ElectricityLedgerId is not validated, because null means
        // unlink.
        RuleFor(x => x.Year).GreaterThanOrEqualTo(2000).LessThanOrEqualTo(2100);
        // Month must be 1–12 because the handler picks the financial year start from Month >= 4.
        RuleFor(x => x.Month).InclusiveBetween(1, 12);
    }
}
