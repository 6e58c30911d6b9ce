/*
 * Looks up the newest open cashier shift for one company, optionally narrowed to a counter and a
 * cashier. It reads without change tracking and maps the entity to a DTO, or returns null when
 * nothing matches.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Pos.Common;
using BranoRel.Application.Features.Pos.Dtos;
using BranoRel.Domain.Entities.Pos;

namespace BranoRel.Application.Features.Pos.Queries;

/// <summary>Returns the active cashier shift for a specific counter master, if any.</summary>
public record GetActiveCashierShiftQuery(
    Guid CompanyId,
    string? CounterNumber = null,
    string? CashierName = null) : IRequest<CashierShiftDto?>, ICompanyScopedRequest;

public class GetActiveCashierShiftQueryHandler : IRequestHandler<GetActiveCashierShiftQuery, CashierShiftDto?>
{
    private readonly IApplicationDbContext _db;
    public GetActiveCashierShiftQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<CashierShiftDto?> Handle(GetActiveCashierShiftQuery request, CancellationToken cancellationToken)
    {
        var query = _db.CashierShifts.AsNoTracking()
            .Where(s => s.CompanyId == request.CompanyId && s.Status == ShiftStatus.Open);

        // Null, empty or whitespace-only filters are skipped, so omitting both returns the
        // company's latest open shift on any counter. Given values are trimmed, but stored values
        // are compared as they are.
        if (!string.IsNullOrWhiteSpace(request.CounterNumber))
            query = query.Where(s => s.CounterNumber == request.CounterNumber.Trim());

        if (!string.IsNullOrWhiteSpace(request.CashierName))
            query = query.Where(s => s.CashierName == request.CashierName.Trim());

        // If several open shifts match, the one with the latest OpenedAtUtc is returned.
        var shift = await query
            .OrderByDescending(s => s.OpenedAtUtc)
            .FirstOrDefaultAsync(cancellationToken);

        return shift is null ? null : PosShiftMappers.ToDto(shift);
    }
}
