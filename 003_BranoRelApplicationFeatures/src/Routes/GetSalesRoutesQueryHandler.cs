/*
 * Lists a company's sales routes, optionally only the active ones, as DTOs enriched with salesman
 * name, default vehicle registration number and active ledger count. Handle loads the routes
 * first, then runs up to three batched lookups limited to those routes' ids, and ToDto merges the
 * results per route. Output is ordered by SortOrder, then by name ignoring case.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Routes;

public class GetSalesRoutesQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetSalesRoutesQuery, IReadOnlyList<SalesRouteDto>>
{
    public async Task<IReadOnlyList<SalesRouteDto>> Handle(GetSalesRoutesQuery request, CancellationToken ct)
    {
        var routes = await db.SalesRoutes.AsNoTracking()
            .Where(r => r.CompanyId == request.CompanyId && (!request.ActiveOnly || r.IsActive))
            .ToListAsync(ct);
        // Returning early skips all lookup queries when no route matches.
        if (routes.Count == 0) return Array.Empty<SalesRouteDto>();

        // These ids bound the ledger query so that only ledgers on the listed routes are counted.
        var routeIds = routes.Select(r => r.Id).ToList();

        // Active ledger counts per route.
        var counts = await db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId && l.IsActive && l.RouteId != null && routeIds.Contains(l.RouteId!.Value))
            .GroupBy(l => l.RouteId!.Value)
            .Select(g => new { RouteId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.RouteId, x => x.Count, ct);

        var salesmanIds = routes.Where(r => r.SalesmanId != null).Select(r => r.SalesmanId!.Value).Distinct().ToList();
        // When no route has a salesman, the query is skipped and the empty dictionary makes every
        // salesman name null.
        var salesmen = salesmanIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Salesmen.AsNoTracking().Where(s => salesmanIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        var vehicleIds = routes.Where(r => r.DefaultVehicleId != null).Select(r => r.DefaultVehicleId!.Value).Distinct().ToList();
        var vehicles = vehicleIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Vehicles.AsNoTracking().Where(v => vehicleIds.Contains(v.Id))
                .ToDictionaryAsync(v => v.Id, v => v.RegistrationNumber, ct);

        // Routes with no active ledgers are absent from the grouped counts, so TryGetValue falls
        // back to 0 for them.
        return routes.OrderBy(r => r.SortOrder).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .Select(r => ToDto(r, salesmen, vehicles, counts.TryGetValue(r.Id, out var c) ? c : 0))
            .ToList();
    }

    /// <summary>
    /// A name is null when its id is null or absent from the lookup, such as a salesman id with no
    /// matching row.
    /// </summary>
    internal static SalesRouteDto ToDto(
        Domain.Entities.Accounting.SalesRoute r,
        IReadOnlyDictionary<Guid, string> salesmen,
        IReadOnlyDictionary<Guid, string> vehicles,
        int customers) =>
        new(r.Id, r.Name, r.Code, r.Area, r.VisitDays,
            r.SalesmanId, r.SalesmanId is Guid sid && salesmen.TryGetValue(sid, out var sn) ? sn : null,
            r.DefaultVehicleId, r.DefaultVehicleId is Guid vid && vehicles.TryGetValue(vid, out var vn) ? vn : null,
            r.SortOrder, r.Remarks, r.IsActive, customers);
}
