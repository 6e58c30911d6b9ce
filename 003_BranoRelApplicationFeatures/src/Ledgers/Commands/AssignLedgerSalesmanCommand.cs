/*
 * Defines a MediatR request that assigns salesmen to a batch of ledgers in one company and returns
 * an int, with a FluentValidation validator requiring a company id, 1 to 5000 assignments,
 * non-empty ledger ids and no repeated ledger.
 */
using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Ledgers.Commands;

public record LedgerSalesmanAssignment(Guid LedgerId, Guid? SalesmanId);

public record AssignLedgerSalesmanCommand(
    Guid CompanyId,
    List<LedgerSalesmanAssignment> Assignments) : IRequest<int>, ICompanyScopedRequest;

public class AssignLedgerSalesmanCommandValidator : AbstractValidator<AssignLedgerSalesmanCommand>
{
    public AssignLedgerSalesmanCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Assignments)
            .NotNull()
            .Must(a => a.Count > 0 && a.Count <= 5000)
            .WithMessage("Send between 1 and 5000 assignments.");
        RuleForEach(x => x.Assignments).Must(a => a.LedgerId != Guid.Empty)
            .WithMessage("Every assignment needs a party.");
        // Compares the count of distinct ledger ids with the list size: entries A, B, A give 2
        // against 3, so the batch fails.
        RuleFor(x => x.Assignments)
            .Must(a => a.Select(x => x.LedgerId).Distinct().Count() == a.Count)
            .WithMessage("A party is listed twice.");
    }
}
