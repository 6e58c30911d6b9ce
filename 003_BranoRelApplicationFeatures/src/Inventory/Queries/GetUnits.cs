/*
 * Returns a company's active units of measure as UnitDto values sorted by symbol, read without
 * change tracking.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Queries;

/// <summary>
/// Carries only the company id, with no paging or search.
/// </summary>
public record GetUnitsQuery(Guid CompanyId) : IRequest<IReadOnlyCollection<UnitDto>>, ICompanyScopedRequest;

public class GetUnitsQueryHandler : IRequestHandler<GetUnitsQuery, IReadOnlyCollection<UnitDto>>
{
  private readonly IApplicationDbContext _db;

  public GetUnitsQueryHandler(IApplicationDbContext db)
  {
    _db = db;
  }

  public async Task<IReadOnlyCollection<UnitDto>> Handle(GetUnitsQuery request, CancellationToken cancellationToken)
  {
    // Inactive units are filtered out, so IsActive is true in every returned UnitDto; the
    // projection runs inside the database query.
    return await _db.Units.AsNoTracking()
      .Where(u => u.CompanyId == request.CompanyId && u.IsActive)
      .OrderBy(u => u.Symbol)
      .Select(u => new UnitDto(u.Id, u.Symbol, u.Name, u.DecimalPlaces, u.IsActive))
      .ToListAsync(cancellationToken);
  }
}
