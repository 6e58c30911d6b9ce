/*
 * Declares a MediatR request for one company's market customers, whose handler returns a list of
 * customer DTOs.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using MediatR;

namespace BranoRel.Application.Features.MarketSync.Queries;

public record ExportMarketCustomersQuery(
    Guid CompanyId,
    bool OnlyActive = true,
    int? Limit = null
) : IRequest<List<MarketCustomerDto>>, ICompanyScopedRequest;
