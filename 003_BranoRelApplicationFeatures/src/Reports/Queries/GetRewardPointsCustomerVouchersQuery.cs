/*
 * Carries a company, ledger and date range for a MediatR request returning
 * RewardPointsCustomerVouchersDto, marked company-scoped through ICompanyScopedRequest.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetRewardPointsCustomerVouchersQuery(
    Guid CompanyId,
    Guid LedgerId,
    DateOnly FromDate,
    DateOnly ToDate) : IRequest<RewardPointsCustomerVouchersDto>, ICompanyScopedRequest;
