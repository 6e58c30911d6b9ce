/*
 * Loads one company's dispatch points untracked, optionally only active ones, and the same
 * company's sales routes as an id-to-name dictionary, then sorts the points by name and maps each
 * through ToDto with that dictionary.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.DealerLocations;

/// <summary>
/// Lists a company's dispatch points. ActiveOnly skips hidden points.
/// </summary>
public record GetDispatchLocationsQuery(
    Guid CompanyId,
    bool ActiveOnly = false) : IRequest<IReadOnlyList<DispatchLocationDto>>, ICompanyScopedRequest;

public class GetDispatchLocationsQueryHandler
    : IRequestHandler<GetDispatchLocationsQuery, IReadOnlyList<DispatchLocationDto>>
{
    private readonly IApplicationDbContext _db;

    public GetDispatchLocationsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<DispatchLocationDto>> Handle(
        GetDispatchLocationsQuery request, CancellationToken ct)
    {
        IQueryable<DispatchLocation> query = _db.DispatchLocations
            .AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId);
        // The extra filter joins the query before it runs, so with ActiveOnly false hidden points
        // are returned too.
        if (request.ActiveOnly) query = query.Where(l => l.IsActive);

        var locations = await query.ToListAsync(ct);

        // Resolve route names for the linked points in one query, not one per point.
        var routes = await _db.SalesRoutes.AsNoTracking()
            .Where(r => r.CompanyId == request.CompanyId)
            .ToDictionaryAsync(r => r.Id, r => r.Name, ct);

        // Sorting happens in memory with OrdinalIgnoreCase, so "alpha" comes before "Beta"
        // whatever the database collation.
        return locations
            .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
            .Select(l => ToDto(l, routes))
            .ToList();
    }

    /// <summary>
    /// A RouteId missing from the company's routes gives null for both route id and route name, the
    /// same as a point with no route.
    /// </summary>
    internal static DispatchLocationDto ToDto(
        DispatchLocation l, IReadOnlyDictionary<Guid, string> routes) => new(
            l.Id, l.Name, l.Kind, l.Address, l.Latitude, l.Longitude,
            l.RouteId is { } known && routes.ContainsKey(known) ? l.RouteId : null,
            l.RouteId is { } rid && routes.TryGetValue(rid, out var rn) ? rn : null,
            l.Remarks, l.IsActive);
}
