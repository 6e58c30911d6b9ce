/*
 * Returns a company's day closes without change tracking, optionally limited to an inclusive date
 * range. Results are sorted newest date first and mapped to DTOs after loading.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Pos.Common;
using BranoRel.Application.Features.Pos.Dtos;
using BranoRel.Domain.Entities.Pos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Pos.Queries;

public record GetDayCloseHistoryQuery(Guid CompanyId, DateOnly? FromDate = null, DateOnly? ToDate = null)
    : IRequest<IReadOnlyList<CashDayCloseDto>>, ICompanyScopedRequest;

public class GetDayCloseHistoryQueryHandler : IRequestHandler<GetDayCloseHistoryQuery, IReadOnlyList<CashDayCloseDto>>
{
    private readonly IApplicationDbContext _db;

    public GetDayCloseHistoryQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<CashDayCloseDto>> Handle(GetDayCloseHistoryQuery request, CancellationToken cancellationToken)
    {
        var query = _db.CashDayCloses.AsNoTracking().Where(c => c.CompanyId == request.CompanyId);
        // Both bounds are inclusive, so FromDate on day 2 and ToDate on day 5 keep closes dated
        // days 2 through 5. A FromDate later than ToDate yields an empty list.
        if (request.FromDate.HasValue) query = query.Where(c => c.Date >= request.FromDate.Value);
        if (request.ToDate.HasValue) query = query.Where(c => c.Date <= request.ToDate.Value);

        // Closes sharing a date are ordered by their close time, latest first.
        var closes = await query.OrderByDescending(c => c.Date).ThenByDescending(c => c.ClosedAtUtc).ToListAsync(cancellationToken);
        return closes.Select(c => PosShiftMappers.ToDto(c)).ToList();
    }
}
