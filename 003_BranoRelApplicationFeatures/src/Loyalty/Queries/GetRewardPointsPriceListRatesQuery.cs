/*
 * Declares the company-scoped query that returns a read-only list of price-list reward point
 * rates.
 */
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Dtos;

namespace BranoRel.Application.Features.Loyalty.Queries;

public record GetRewardPointsPriceListRatesQuery(Guid CompanyId) : IRequest<IReadOnlyList<RewardPointsPriceListRateDto>>, ICompanyScopedRequest;
