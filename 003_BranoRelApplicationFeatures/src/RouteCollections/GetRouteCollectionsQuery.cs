/*
 * Lists route collection headers for one company within an inclusive date range, optionally
 * narrowed to one route and one status. The validator bounds the range. The handler filters in the
 * database, sorts newest first, keeps at most Cap rows and maps them to summary DTOs in memory.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.RouteCollections;

/// <summary>
/// Headers of the route collections in a company over a period, newest first - what the page lists.
/// </summary>
public record GetRouteCollectionsQuery(
    Guid                 CompanyId,
    DateOnly             From,
    DateOnly             To,
    /// <summary>Optional - one route only.</summary>
    Guid?                RouteId = null,
    /// <summary>Optional - a status name.</summary>
    string?              Status  = null) : IRequest<IReadOnlyList<RouteCollectionSummaryDto>>, ICompanyScopedRequest;

public class GetRouteCollectionsQueryValidator : AbstractValidator<GetRouteCollectionsQuery>
{
    public GetRouteCollectionsQueryValidator()
    {
        RuleFor(x => x).Must(x => x.From <= x.To).WithMessage("The From date must be on or before the To date.");
        // The rule uses the DayNumber difference: a To date exactly 366 days after From passes,
        // and 367 days fails. Together with the From <= To rule above, the allowed span is 0 to
        // 366 days.
        RuleFor(x => x).Must(x => x.To.DayNumber - x.From.DayNumber <= 366)
                       .WithMessage("Pick a period of one year or less.");
    }
}

public class GetRouteCollectionsQueryHandler : IRequestHandler<GetRouteCollectionsQuery, IReadOnlyList<RouteCollectionSummaryDto>>
{
    /// <summary>
    /// This is the upper bound on rows returned. Because Take runs after the newest-first sort,
    /// older collections beyond it are dropped without notice.
    /// </summary>
    private const int Cap = 2000;

    private readonly IApplicationDbContext _db;

    public GetRouteCollectionsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<RouteCollectionSummaryDto>> Handle(GetRouteCollectionsQuery request,
                                                                       CancellationToken ct)
    {
        IQueryable<RouteCollection> q = _db.RouteCollections
            .AsNoTracking()
            .Where(c => c.CompanyId == request.CompanyId
                     && c.CollectionDate >= request.From
                     && c.CollectionDate <= request.To);

        if (request.RouteId is { } rid)
            q = q.Where(c => c.RouteId == rid);

        // Parsing is case-insensitive, and Enum.TryParse also accepts numeric strings. A status
        // that does not parse is ignored, so the list is left unfiltered by status rather than
        // rejected.
        if (!string.IsNullOrWhiteSpace(request.Status) &&
            Enum.TryParse<RouteCollectionStatus>(request.Status, true, out var st))
            q = q.Where(c => c.Status == st);

        var rows = await q.OrderByDescending(c => c.CollectionDate)
                          .ThenByDescending(c => c.CreatedAtUtc)
                          .Take(Cap)
                          .ToListAsync(ct);

        return rows.Select(c => new RouteCollectionSummaryDto(c.Id, c.Number, c.CollectionDate,
                                                              c.Status.ToString(), c.RouteName, c.LoadSheetNumber,
                                                              c.CollectorName, c.CustomerCount, c.TotalAmount,
                                                              c.ReceiptVoucherNumber, c.ReceiptVoucherId,
                                                              c.HandedOverAtUtc, c.HandedOverTo, c.HandedOverAmount))
                   .ToList();
    }
}
