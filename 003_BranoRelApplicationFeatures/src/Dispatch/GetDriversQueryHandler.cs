/*
 * Lists one company's drivers as DriverDto records, optionally only the active ones, sorted by
 * name without regard to case.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Dispatch;

public class GetDriversQueryHandler : IRequestHandler<GetDriversQuery, IReadOnlyList<DriverDto>>
{
    private readonly IApplicationDbContext _db;

    public GetDriversQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<DriverDto>> Handle(GetDriversQuery request, CancellationToken ct)
    {
        var rows = await _db.Drivers.AsNoTracking()
            .Where(d => d.CompanyId == request.CompanyId && (!request.ActiveOnly || d.IsActive))
            .ToListAsync(ct);

        // Sorting happens after ToListAsync, in memory, so the OrdinalIgnoreCase comparer applies.
        // For example, "adam" sorts before "Bob", whereas a plain ordinal sort would put "Bob"
        // first.
        return rows.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .Select(d => new DriverDto(d.Id, d.Name, d.PhoneNumber, d.LicenseNumber, d.IsActive))
            .ToList();
    }
}
