using FluentValidation;
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Commands;
using BranoRel.Application.Features.PaymentApprovals.Dtos;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Approves the given proposals in their own company tenants. The result
/// lists every item's outcome; a failure is reported, never hidden.
/// </summary>
public record ApproveGroupPaymentProposalsCommand(
    Guid GroupId,
    IReadOnlyList<GroupPaymentItem> Items,
    string? Remarks)
    : IRequest<IReadOnlyList<GroupPaymentActionResultDto>>, IGroupReportRequest,
      ICompanyScopedRequest, IAllowedOnGroupCompany;

/// <summary>
/// Items shape checks are shared with the reject validator through GroupPaymentDecisionRunner so
/// both batches accept the same requests.
/// </summary>
public class ApproveGroupPaymentProposalsCommandValidator : AbstractValidator<ApproveGroupPaymentProposalsCommand>
{
    public ApproveGroupPaymentProposalsCommandValidator()
    {
        RuleFor(x => x.GroupId).NotEmpty();
        RuleFor(x => x.Items)
            .Must(GroupPaymentDecisionRunner.ItemsOk)
            .WithMessage(GroupPaymentDecisionRunner.ItemsMessage);
        // Remarks may be null or empty; only the length is bounded.
        RuleFor(x => x.Remarks).MaximumLength(1000);
    }
}

/// <summary>
/// The shared Remarks is passed to every item's approval unchanged.
/// </summary>
public class ApproveGroupPaymentProposalsCommandHandler
    : IRequestHandler<ApproveGroupPaymentProposalsCommand, IReadOnlyList<GroupPaymentActionResultDto>>
{
    private readonly GroupPaymentDecisionRunner _decisions;

    /// <summary>
    /// The runner is injected, so each item's outcome, including failures, comes back in request
    /// order.
    /// </summary>
    public ApproveGroupPaymentProposalsCommandHandler(GroupPaymentDecisionRunner decisions) =>
        _decisions = decisions;

    // The same approval command Payment Approvals runs one proposal at a time.
    public Task<IReadOnlyList<GroupPaymentActionResultDto>> Handle(
        ApproveGroupPaymentProposalsCommand request, CancellationToken ct) =>
        _decisions.RunAsync(request.GroupId, request.Items,
            i => new ApprovePaymentProposalCommand(i.CompanyId, i.ProposalId, request.Remarks), ct);
}
