/*
 * Builds the admin map data for one company. It keeps that company's ledgers that belong to a
 * debtor group or have a route or a latitude, then narrows them by the request's activity, route,
 * salesman and search options. Route and salesman names are looked up from per-company
 * dictionaries. Dispatch locations come from a dispatch query handler built directly on the same
 * context, then are trimmed to the requested route.
 */
using BranoRel.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Features.Routes;

namespace BranoRel.Application.Features.DealerLocations;

/// <summary>
/// Everything the admin map needs: each customer with its route and salesman
/// name, plus active dispatches.
/// </summary>
public class GetDealerMapQueryHandler : MediatR.IRequestHandler<GetDealerMapQuery, DealerMapDto>
{
    private readonly BranoRel.Application.Common.Interfaces.IApplicationDbContext _db;
    public GetDealerMapQueryHandler(BranoRel.Application.Common.Interfaces.IApplicationDbContext db) => _db = db;

    public async System.Threading.Tasks.Task<DealerMapDto> Handle(GetDealerMapQuery request, System.Threading.CancellationToken ct)
    {
        var groupIds = await DebtorLedgers.GroupIdsAsync(_db, request.CompanyId, ct);
        var q = _db.Ledgers.AsNoTracking().Where(l => l.CompanyId == request.CompanyId);
        // When the company has no debtor groups, the group test is dropped, so only ledgers with a
        // route or a latitude qualify.
        q = groupIds.Count > 0
            ? q.Where(l => groupIds.Contains(l.AccountGroupId) || l.RouteId != null || l.Latitude != null)
            : q.Where(l => l.RouteId != null || l.Latitude != null);
        if (!request.IncludeInactive) q = q.Where(l => l.IsActive);
        if (request.RouteId is { } rid) q = q.Where(l => l.RouteId == rid);
        if (request.SalesmanId is { } sid) q = q.Where(l => l.AssignedExecutiveId == sid);
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            var s = request.Search.Trim();
            q = q.Where(l => l.Name.Contains(s) || (l.Alias != null && l.Alias.Contains(s))
                || (l.Address != null && l.Address.Contains(s))
                || (l.PhoneNumber != null && l.PhoneNumber.Contains(s)) || (l.PinCode != null && l.PinCode.Contains(s)));
        }
        var rows = await q.Select(l => new
            {
                l.Id, l.Name, l.Address, l.PinCode, l.PhoneNumber,
                l.RouteId, l.AssignedExecutiveId, l.AssignedExecutive,
                l.Latitude, l.Longitude, l.GpsAccuracyMetres, l.GpsUpdatedAtUtc, l.GpsUpdatedBy, l.IsActive
            }).ToListAsync(ct);
        // The counts are taken before the Missing filter. With 10 rows, 7 of them with a latitude,
        // the result reports 7 located and 3 missing whether 10 or 3 customers are returned.
        var located = rows.Count(r => r.Latitude != null);
        var shown = request.Missing ? rows.Where(r => r.Latitude == null).ToList() : rows;

        var routes = await _db.SalesRoutes.AsNoTracking()
            .Where(r => r.CompanyId == request.CompanyId)
            .ToDictionaryAsync(r => r.Id, r => r.Name, ct);
        var salesmen = await _db.Salesmen.AsNoTracking()
            .Where(s => s.CompanyId == request.CompanyId)
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        var customers = shown.OrderBy(r => r.Name, System.StringComparer.OrdinalIgnoreCase)
            .Select(r => new DealerLocationDto(r.Id, r.Name, r.Address, r.PinCode, r.PhoneNumber,
                r.RouteId is { } a && routes.ContainsKey(a) ? a : null,
                r.RouteId is { } b && routes.TryGetValue(b, out var rn) ? rn : null,
                r.AssignedExecutiveId,
                r.AssignedExecutiveId is { } d && salesmen.TryGetValue(d, out var en) ? en : r.AssignedExecutive,
                r.Latitude, r.Longitude, r.GpsAccuracyMetres, r.GpsUpdatedAtUtc, r.GpsUpdatedBy, r.IsActive))
            .ToList();

        var result = await new GetDispatchLocationsQueryHandler(_db).Handle(
            new GetDispatchLocationsQuery(request.CompanyId, true), ct);
        // Dispatches with no route stay on the map under any route filter.
        if (request.RouteId is { } r2)
            result = result.Where(l => l.RouteId == null || l.RouteId == r2).ToList();

        return new DealerMapDto(customers, result, located, rows.Count - located);
    }
}
