/*
 * Lists a company's customer ledgers for route work: ledgers in a debtor group or already on a
 * route, narrowed by the request's flags and search text, then sorted by name with group and route
 * names attached. Filtering runs in the database, while names come from two per-company
 * dictionaries joined in memory.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Routes;

public class GetRouteCustomersQueryHandler : IRequestHandler<GetRouteCustomersQuery, IReadOnlyList<RouteCustomerDto>>
{
    private readonly IApplicationDbContext _db;
    public GetRouteCustomersQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<RouteCustomerDto>> Handle(GetRouteCustomersQuery request, CancellationToken ct)
    {
        var groupIds = await DebtorLedgers.GroupIdsAsync(_db, request.CompanyId, ct);

        var query = _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId);

        // With no debtor groups, only ledgers already assigned to a route qualify.
        query = groupIds.Count > 0
            ? query.Where(l => groupIds.Contains(l.AccountGroupId) || l.RouteId != null)
            : query.Where(l => l.RouteId != null);

        if (request.ActiveOnly) query = query.Where(l => l.IsActive);

        if (request.RouteId.HasValue)
        {
            var rid = request.RouteId.Value;
            query = query.Where(l => l.RouteId == rid);
        }
        // Setting this together with a RouteId matches no rows, since the route must equal rid and
        // be null at once.
        if (request.UnassignedOnly) query = query.Where(l => l.RouteId == null);

        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            var s = request.Search.Trim();
            query = query.Where(l => l.Name.Contains(s)
                || (l.Alias != null && l.Alias.Contains(s))
                || (l.Address != null && l.Address.Contains(s))
                || (l.PhoneNumber != null && l.PhoneNumber.Contains(s)));
        }

        var raw = await query.Select(l => new
        {
            l.Id, l.Name, l.Address, l.PhoneNumber,
            l.AccountGroupId, l.RouteId, l.IsActive
        }).ToListAsync(ct);

        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToDictionaryAsync(g => g.Id, g => g.Name, ct);
        var routes = await _db.SalesRoutes.AsNoTracking()
            .Where(r => r.CompanyId == request.CompanyId)
            .ToDictionaryAsync(r => r.Id, r => r.Name, ct);

        // Sorting happens in memory, ordinal and case-insensitive, so "apex" and "Apex" sort
        // together.
        return raw.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .Select(r =>
            {
                // A group outside this company's groups gives a null name.
                var gName = groups.TryGetValue(r.AccountGroupId, out var gn) ? gn : null;
                // A route id missing from this company's routes is dropped, so such a ledger shows
                // as unassigned, with null id and name.
                var rid = r.RouteId.HasValue && routes.ContainsKey(r.RouteId.Value) ? r.RouteId : null;
                var rName = r.RouteId != null && routes.TryGetValue(r.RouteId.Value, out var rn) ? rn : null;
                return new RouteCustomerDto(r.Id, r.Name, r.Address, r.PhoneNumber,
                    gName, rid, rName, r.IsActive);
            })
            .ToList();
    }
}
