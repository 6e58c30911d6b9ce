using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.PaymentApprovals.Commands;

public record PaymentProposalLineInput(Guid PartyLedgerId, decimal Amount);

/// <summary>
/// Payment Maker action: records a batch of proposed payments sharing one payment date and one
/// paying account - one row per supplier / party the proposal mentions - for a Checker to
/// review, edit, and approve one-by-one afterwards. Nothing is posted yet.
/// </summary>
public record CreatePaymentProposalsBatchCommand(
    Guid CompanyId,
    Guid PayFromLedgerId,
    DateOnly ProposedPaymentDate,
    string? Narration,
    IReadOnlyList<PaymentProposalLineInput> Lines) : IRequest<IReadOnlyList<PaymentProposalDto>>, ICompanyScopedRequest;

public class CreatePaymentProposalsBatchCommandValidator : AbstractValidator<CreatePaymentProposalsBatchCommand>
{
    public CreatePaymentProposalsBatchCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.PayFromLedgerId).NotEmpty();
        // An empty batch would create no proposals, so at least one line is required.
        RuleFor(x => x.Lines).NotEmpty()
            .WithMessage("Enter an amount for at least one ledger before submitting.");
        RuleForEach(x => x.Lines).ChildRules(line =>
        {
            line.RuleFor(l => l.PartyLedgerId).NotEmpty();
            // Zero and negative amounts are rejected; a payment only ever moves money out of the
            // paying account.
            line.RuleFor(l => l.Amount).GreaterThan(0);
        });
        // A ledger can only be proposed to be paid once per proposal - combining two lines
        // for the same ledger into one amount keeps the approved voucher lines unambiguous.
        RuleFor(x => x)
            .Must(x => x.Lines.Select(l => l.PartyLedgerId).Distinct().Count() == x.Lines.Count)
            .WithMessage("The same ledger appears twice in this proposal - combine it into a single amount.")
            .When(x => x.Lines?.Count > 0);
        // A payment debits the party and credits the paying account, so payee and payer must
        // be different ledgers.
        RuleFor(x => x)
            .Must(x => x.Lines.All(l => l.PartyLedgerId != x.PayFromLedgerId))
            .WithMessage("The party being paid and the account paying them cannot be the same ledger.")
            .When(x => x.Lines?.Count > 0);
    }
}
