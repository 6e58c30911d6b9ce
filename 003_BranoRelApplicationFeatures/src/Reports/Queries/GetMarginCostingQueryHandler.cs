/*
 * Reads a company's margin costing method and production cost basis without change tracking. It
 * returns them as a MarginCostingDto built by MarginCostingInfo.Build, and an unknown company id
 * raises NotFoundException.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetMarginCostingQueryHandler : IRequestHandler<GetMarginCostingQuery, MarginCostingDto>
{
    private readonly IApplicationDbContext _db;
    public GetMarginCostingQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<MarginCostingDto> Handle(GetMarginCostingQuery request, CancellationToken cancellationToken)
    {
        // Projects only the two settings, so no full Company entity is loaded. FirstOrDefaultAsync
        // yields null for a missing id, and the ?? turns that into NotFoundException.
        var resolved = await _db.Companies.AsNoTracking()
            .Where(c => c.Id == request.CompanyId)
            .Select(c => new { c.MarginCostingMethod, c.ProductionCostBasis })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException(nameof(Company), request.CompanyId);

        return MarginCostingInfo.Build(resolved.MarginCostingMethod, resolved.ProductionCostBasis);
    }
}
