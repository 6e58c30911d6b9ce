using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// A company in the group's payment view. `Included` is whether the company was selected;
/// `CanAct` is whether the user may act on its proposals.
/// </summary>
public record GroupPaymentCompanyDto(
    Guid CompanyId, string Name, bool Included, bool CanAct, int PendingCount, decimal PendingAmount);

/// <summary>
/// The merged view the group widget reads: pending payment proposals pulled from every linked
/// payment company.
/// </summary>
public record GroupPaymentProposalsDto(
    GroupReportHeaderDto Header,
    IReadOnlyList<GroupPaymentProposalDto> Proposals,
    IReadOnlyList<GroupPaymentCompanyDto> Companies,
    int PendingCount,
    decimal PendingAmount);

/// <summary>One proposal the operator marked to settle — which company it belongs to, and its id.</summary>
public record GroupPaymentItem(Guid CompanyId, Guid ProposalId);

/// <summary>
/// The outcome of one settle attempt. Error carries the failure message when Succeeded is false;
/// Proposal is nullable and holds the proposal's state after the action when one is returned.
/// </summary>
public record GroupPaymentActionResultDto(
    Guid CompanyId, Guid ProposalId, bool Succeeded, string? Error,
    BranoRel.Application.Features.PaymentApprovals.Dtos.PaymentProposalDto? Proposal);

/// <summary>
/// The group's merged payment proposals.
/// </summary>
public record GetGroupPaymentProposalsQuery(
    Guid GroupId, Domain.Entities.Payments.PaymentProposalStatus? Status)
    : IRequest<GroupPaymentProposalsDto>, IGroupReportRequest;

/// <summary>
/// Only GroupId is checked; a null Status is allowed and means the list is not filtered by status.
/// </summary>
public class GetGroupPaymentProposalsQueryValidator : AbstractValidator<GetGroupPaymentProposalsQuery>
{
    public GetGroupPaymentProposalsQueryValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, so a query without a real group id fails
        // validation before any company is looked up.
        RuleFor(x => x.GroupId).NotEmpty();
    }
}
