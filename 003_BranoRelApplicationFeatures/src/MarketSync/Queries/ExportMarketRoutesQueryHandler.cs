/*
 * Builds an export list of a company's sales routes, each carrying its salesman's name and email
 * and the ids of its active member ledgers. Routes load first, optionally limited to active ones.
 * Their ids then bound a single ledger query, and the distinct salesman ids bound a single
 * salesman query, so at most three queries run. All joining and sorting happen in memory on the
 * loaded lists.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Queries;

public class ExportMarketRoutesQueryHandler : IRequestHandler<ExportMarketRoutesQuery, List<MarketRouteDto>>
{
    private readonly IApplicationDbContext _db;

    public ExportMarketRoutesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<List<MarketRouteDto>> Handle(ExportMarketRoutesQuery request, CancellationToken ct)
    {
        var routes = await _db.SalesRoutes.AsNoTracking()
            .Where(r => r.CompanyId == request.CompanyId && (!request.OnlyActive || r.IsActive))
            .ToListAsync(ct);

        // With no routes there are no members or salesmen to fetch, so both later queries are
        // skipped.
        if (routes.Count == 0) return new();

        var ids = routes.Select(r => r.Id).ToList();

        var members = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId && l.IsActive && l.RouteId != null && ids.Contains(l.RouteId!.Value))
            .Select(l => new { Id = l.Id, RouteId = l.RouteId!.Value, Name = l.Name })
            .ToListAsync(ct);

        var salesmanIds = routes.Where(r => r.SalesmanId.HasValue).Select(r => r.SalesmanId!.Value).Distinct().ToList();
        Dictionary<Guid, (string? Name, string? Email)> salesmen;
        if (salesmanIds.Count == 0)
            salesmen = new();
        else
        {
            var rows = await _db.Salesmen.AsNoTracking()
                .Where(s => salesmanIds.Contains(s.Id))
                .Select(s => new { s.Id, s.Name, s.Email })
                .ToListAsync(ct);
            salesmen = rows.ToDictionary(s => s.Id, s => (s.Name, s.Email));
        }

        // Routes sort by SortOrder, with ties broken by name ignoring case, so "alpha" precedes
        // "Beta"; member ids within a route sort by ledger name the same way.
        return routes.OrderBy(r => r.SortOrder).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).Select(r =>
        {
            // A route whose salesman id matches no loaded row still exports that id, with a null
            // name and email.
            var s = r.SalesmanId.HasValue && salesmen.TryGetValue(r.SalesmanId.Value, out var v) ? v : (Name: null, Email: null);
            return new MarketRouteDto(
                r.Id, r.Name, r.Code, r.Area, r.VisitDays,
                r.SalesmanId, s.Name, s.Email, r.IsActive,
                members.Where(m => m.RouteId == r.Id)
                       .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                       .Select(m => m.Id)
                       .ToList());
        }).ToList();
    }
}
