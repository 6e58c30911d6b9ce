using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Routes;

/// <summary>
/// Soft-delete a route. Any ledgers assigned to it have the link cleared (they become unassigned,
/// NOT deleted) so the customer data isn't lost.
/// </summary>
public record DeleteSalesRouteCommand(Guid CompanyId, Guid RouteId) : IRequest, ICompanyScopedRequest;

public class DeleteSalesRouteCommandHandler : IRequestHandler<DeleteSalesRouteCommand>
{
    private readonly IApplicationDbContext _db;
    public DeleteSalesRouteCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task Handle(DeleteSalesRouteCommand request, CancellationToken ct)
    {
        var row = await _db.SalesRoutes.FirstOrDefaultAsync(r => r.Id == request.RouteId && r.CompanyId == request.CompanyId, ct)
                  ?? throw new NotFoundException(nameof(SalesRoute), request.RouteId);

        // Unlink customers first, including ledgers hidden by query filters.
        var assigned = await _db.Ledgers.IgnoreQueryFilters()
            .Where(l => l.CompanyId == request.CompanyId && l.RouteId == row.Id)
            .ToListAsync(ct);
        foreach (var ledger in assigned)
        {
            ledger.SetRoute(null);
        }

        // The route row is kept and only flagged, so the unlinking and the flag are saved together
        // in one SaveChangesAsync call.
        row.IsDeleted = true;
        row.DeletedAtUtc = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
    }
}
