using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using MediatR;

namespace BranoRel.Application.Features.MarketSync.Queries;

/// <summary>
/// Query to export loyalty points transaction history for a filtered customer or company slice.
/// </summary>
public record ExportMarketLoyaltyPointsQuery(
    Guid CompanyId,
    Guid? CustomerLedgerId = null,
    int? TransactionLimit = 50) : IRequest<MarketLoyaltyFeedDto>, ICompanyScopedRequest;
