/*
 * Defines a MediatR request asking for one company's sales routes, answered with a read-only list
 * of SalesRouteDto.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Routes;

public record GetSalesRoutesQuery(Guid CompanyId, bool ActiveOnly = false)
    : IRequest<IReadOnlyList<SalesRouteDto>>, ICompanyScopedRequest;
