/*
 * Defines a company-scoped MediatR request, keyed only by company id, answered with a
 * StockCostingDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetStockCostingQuery(Guid CompanyId)
    : IRequest<StockCostingDto>, ICompanyScopedRequest;
