/*
 * Defines a MediatR request, scoped to one company, that returns the company's payment proposal
 * workspace.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Common;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Domain.Entities.Payments;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PaymentApprovals.Queries;

/// <summary>
/// AsOfDate can be left out, in which case it is null; CompanyId is always required.
/// </summary>
public record GetPaymentProposalWorkspaceQuery(
    Guid CompanyId,
    DateOnly? AsOfDate = null
) : IRequest<PaymentProposalWorkspaceDto>, ICompanyScopedRequest;
