using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Routes;

/// <summary>
/// Customer (ledger) list for route assignment. <paramref name="RouteId"/> empty + UnassignedOnly
/// → the "Unassigned" pool; a RouteId → that route's customers.
/// </summary>
public record GetRouteCustomersQuery(
    Guid CompanyId,
    Guid? RouteId = null,
    bool UnassignedOnly = false,
    bool ActiveOnly = true,
    string? Search = null) : IRequest<IReadOnlyList<RouteCustomerDto>>, ICompanyScopedRequest;
