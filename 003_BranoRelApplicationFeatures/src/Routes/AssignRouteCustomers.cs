using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Routes;

/// <summary>
/// Bulk-assigns (or removes) a sales route for many ledgers at once.
/// Passing a null/empty RouteId removes the route from those
/// customers. Touches only Ledger.RouteId; ledgers that already hold the
/// target route are left untouched (not counted as updated).
/// </summary>
public record AssignRouteCustomersCommand(Guid CompanyId, AssignRouteCustomersRequest Request)
    : IRequest<AssignRouteCustomersResultDto>, ICompanyScopedRequest;

public class AssignRouteCustomersCommandValidator : AbstractValidator<AssignRouteCustomersCommand>
{
    public AssignRouteCustomersCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Request).NotNull();
        // LedgerIds is only checked once Request is known to be non-null, so a missing body fails
        // the NotNull rule alone rather than throwing.
        When(x => x.Request is not null, () =>
        {
            // The 5000 cap bounds the id list that becomes a single Contains query, and the count
            // is taken before duplicates and empty ids are dropped.
            RuleFor(x => x.Request.LedgerIds).NotNull()
                .Must(l => l.Count > 0).WithMessage("Pick at least one customer.")
                .Must(l => l.Count <= 5000).WithMessage("Assign at most 5000 customers at a time.");
        });
    }
}

public class AssignRouteCustomersCommandHandler : IRequestHandler<AssignRouteCustomersCommand, AssignRouteCustomersResultDto>
{
    private readonly IApplicationDbContext _db;

    public AssignRouteCustomersCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<AssignRouteCustomersResultDto> Handle(AssignRouteCustomersCommand request, CancellationToken ct)
    {
        // Empty / default GUID ⇒ null ("remove the route").
        var routeId = request.Request.RouteId is { } id && id != Guid.Empty
            ? id
            : (Guid?)null;

        if (routeId is { } rid)
        {
            // The route must belong to this company and be active; removing a route skips both
            // checks.
            var route = await _db.SalesRoutes.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == rid && x.CompanyId == request.CompanyId, ct)
                ?? throw new NotFoundException(nameof(SalesRoute), rid);
            if (!route.IsActive)
                throw new ConflictException(
                    $"Route {route.Name} is inactive. Activate it before adding customers.");
        }

        // Distinct, non-empty ids; drop any that aren't this company's ledgers.
        var ids = request.Request.LedgerIds
            .Where(i => i != Guid.Empty)
            .Distinct()
            .ToList();

        // Ledgers of another company or with unknown ids are never loaded, so they end up in the
        // unchanged count alongside already-assigned ones.
        var ledgers = await _db.Ledgers
            .Where(l => l.CompanyId == request.CompanyId && ids.Contains(l.Id))
            .ToListAsync(ct);

        var updated = 0;
        foreach (var ledger in ledgers)
        {
            // A ledger already on the target route is skipped and not counted as updated.
            if (ledger.RouteId == routeId) continue;
            ledger.SetRoute(routeId);
            updated++;
        }

        // Nothing is saved when no ledger changed.
        if (updated > 0)
            await _db.SaveChangesAsync(ct);

        // Unchanged is the distinct id count minus updated, e.g. 10 ids with 7 updated gives 3.
        return new AssignRouteCustomersResultDto(updated, ids.Count - updated);
    }
}
