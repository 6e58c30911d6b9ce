using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Routes;

/// <summary>
/// Validates an assigned route on create/update of a customer or supplier.
/// </summary>
public static class RouteGuard
{
    /// <summary>
    /// Returns the route id to set, or null to clear it. Throws NotFound when
    /// the route doesn't belong to the company, or Conflict when it's inactive
    /// (unless the party already holds that same route).
    /// </summary>
    public static async Task<Guid?> ResolveAsync(
        IApplicationDbContext db, Guid companyId, Guid routeId, Guid? currentRouteId, CancellationToken ct)
    {
        // Guid.Empty means clear the route, with no lookup.
        if (routeId == Guid.Empty)
            return null;
        // Keeping the party's existing route skips the active check, so saving a party whose route
        // was later deactivated does not fail.
        if (currentRouteId.HasValue && routeId == currentRouteId.Value)
            return routeId;

        // Matching on companyId means another company's route surfaces as NotFound.
        var route = await db.SalesRoutes.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == routeId && r.CompanyId == companyId, ct)
            ?? throw new NotFoundException(nameof(SalesRoute), routeId);
        if (!route.IsActive)
            throw new ConflictException($"Route {route.Name} is inactive.");
        return route.Id;
    }
}
