/*
 * Lists a company's cashier shifts without change tracking, narrowed by optional date, counter and
 * status filters, newest opened first. The filtered rows are loaded first, then mapped to DTOs in
 * memory through PosShiftMappers.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Pos.Common;
using BranoRel.Application.Features.Pos.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Pos.Queries;

public class GetCashierShiftsQueryHandler : IRequestHandler<GetCashierShiftsQuery, IReadOnlyList<CashierShiftDto>>
{
    private readonly IApplicationDbContext _db;

    public GetCashierShiftsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<CashierShiftDto>> Handle(GetCashierShiftsQuery request, CancellationToken cancellationToken)
    {
        var query = _db.CashierShifts.AsNoTracking().Where(s => s.CompanyId == request.CompanyId);
        if (request.Date.HasValue) query = query.Where(s => s.Date == request.Date.Value);
        // Only the request value is trimmed, so a stored counter number with surrounding spaces
        // will not match. A blank or whitespace-only value applies no counter filter.
        if (!string.IsNullOrWhiteSpace(request.CounterNumber)) query = query.Where(s => s.CounterNumber == request.CounterNumber.Trim());
        if (request.Status.HasValue) query = query.Where(s => s.Status == request.Status.Value);

        // Sorting happens in the database before loading, so the mapped list keeps this order.
        var shifts = await query.OrderByDescending(s => s.OpenedAtUtc).ToListAsync(cancellationToken);
        return shifts.Select(s => PosShiftMappers.ToDto(s)).ToList();
    }
}
