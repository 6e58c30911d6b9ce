/*
 * Rejects a batch of payment proposals across a group's member companies. The validator checks the
 * group id, the item list and the reason. The handler then passes each item to the shared decision
 * runner as a single-proposal rejection command carrying the one shared reason. The runner returns
 * one outcome per item, in request order.
 */
using FluentValidation;
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Commands;
using BranoRel.Application.Features.PaymentApprovals.Dtos;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Rejects the given proposals in their own company tenants with one shared
/// reason. The per-item result reports every outcome.
/// </summary>
public record RejectGroupPaymentProposalsCommand(
    Guid GroupId,
    IReadOnlyList<GroupPaymentItem> Items,
    string Reason)
    : IRequest<IReadOnlyList<GroupPaymentActionResultDto>>, IGroupReportRequest,
      ICompanyScopedRequest, IAllowedOnGroupCompany;

public class RejectGroupPaymentProposalsCommandValidator : AbstractValidator<RejectGroupPaymentProposalsCommand>
{
    public RejectGroupPaymentProposalsCommandValidator()
    {
        RuleFor(x => x.GroupId).NotEmpty();
        // ItemsOk needs 1 to 100 items with non-empty ids and no repeated ProposalId, so two items
        // naming the same proposal under different companies still fail.
        RuleFor(x => x.Items)
            .Must(GroupPaymentDecisionRunner.ItemsOk)
            .WithMessage(GroupPaymentDecisionRunner.ItemsMessage);
        // Unlike the optional approval remarks, a reason is required, and every item's command
        // gets this same string.
        RuleFor(x => x.Reason).NotEmpty().WithMessage("A reason is required when rejecting a payment proposal.")
            .MaximumLength(1000);
    }
}

public class RejectGroupPaymentProposalsCommandHandler
    : IRequestHandler<RejectGroupPaymentProposalsCommand, IReadOnlyList<GroupPaymentActionResultDto>>
{
    private readonly GroupPaymentDecisionRunner _decisions;

    public RejectGroupPaymentProposalsCommandHandler(GroupPaymentDecisionRunner decisions) =>
        _decisions = decisions;

    // The same rejection command Payment Approvals runs one proposal at a time.
    public Task<IReadOnlyList<GroupPaymentActionResultDto>> Handle(
        RejectGroupPaymentProposalsCommand request, CancellationToken ct) =>
        _decisions.RunAsync(request.GroupId, request.Items,
            i => new RejectPaymentProposalCommand(i.CompanyId, i.ProposalId, request.Reason), ct);
}
