/*
 * Returns one route collection of a company as a detail DTO, read without change tracking, along
 * with the name of its cash ledger.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.RouteCollections;

/// <summary>
/// A collection with its lines and cheques, for the detail page.
/// </summary>
public record GetRouteCollectionQuery(Guid CompanyId, Guid Id) : IRequest<RouteCollectionDto>,
                                                                 ICompanyScopedRequest;

public class GetRouteCollectionQueryHandler : IRequestHandler<GetRouteCollectionQuery, RouteCollectionDto>
{
    private readonly IApplicationDbContext _db;

    public GetRouteCollectionQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<RouteCollectionDto> Handle(GetRouteCollectionQuery request, CancellationToken ct)
    {
        // A collection outside the given company yields not-found rather than an empty result.
        var entity = await _db.RouteCollections
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == request.Id && x.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException("Line receipt", request.Id);

        // This lookup bypasses the context's global query filters, so a ledger those filters would
        // hide still supplies its name. If no row matches, the name passed to ToDto is null.
        var cashLedgerName = await _db.Ledgers.AsNoTracking().IgnoreQueryFilters()
            .Where(l => l.Id == entity.CashLedgerId)
            .Select(l => l.Name)
            .FirstOrDefaultAsync(ct);

        return RouteCollectionData.ToDto(entity, cashLedgerName);
    }
}
