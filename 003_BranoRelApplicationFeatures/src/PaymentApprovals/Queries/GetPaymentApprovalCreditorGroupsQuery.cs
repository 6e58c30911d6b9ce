using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Dtos;

namespace BranoRel.Application.Features.PaymentApprovals.Queries;

/// <summary>
/// Creditor groups for the payment approval flow.
/// </summary>
/// <param name="CompanyId">Company scope.</param>
public record GetPaymentApprovalCreditorGroupsQuery(Guid CompanyId)
    : IRequest<PaymentApprovalCreditorGroupsDto>, ICompanyScopedRequest;
