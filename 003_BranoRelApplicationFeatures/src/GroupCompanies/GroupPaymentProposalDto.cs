using BranoRel.Application.Features.PaymentApprovals.Dtos;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// A payment proposal raised at a member. <c>CanAct</c> is a per-company permission fact, so it
/// travels with the row rather than being resolved once for the whole group.
/// </summary>
public record GroupPaymentProposalDto(
    Guid CompanyId, string CompanyName, bool CanAct, PaymentProposalDto Proposal);
