using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using MediatR;

namespace BranoRel.Application.Features.MarketSync.Queries;

/// <summary>
/// Dispatched via MediatR for the sales-route list; OnlyActive defaults true.
/// </summary>
public record ExportMarketRoutesQuery(
    Guid CompanyId,
    bool OnlyActive = true
) : IRequest<List<MarketRouteDto>>, ICompanyScopedRequest;
