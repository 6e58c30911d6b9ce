/*
 * Lists a company's cost centres ordered by name. It runs two queries, one for the centres and one
 * for the company's category names, and then resolves names from in-memory dictionaries instead of
 * looking each one up per row.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.CostCentres.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.CostCentres.Queries;

public class GetCostCentresQueryHandler : IRequestHandler<GetCostCentresQuery, IReadOnlyCollection<CostCentreDto>>
{
    private readonly IApplicationDbContext _db;
    public GetCostCentresQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyCollection<CostCentreDto>> Handle(
        GetCostCentresQuery request, CancellationToken cancellationToken)
    {
        var centres = await _db.CostCentres
            .Where(c => c.CompanyId == request.CompanyId)
            .OrderBy(c => c.Name)
            .ToListAsync(cancellationToken);

        var categoryNames = await _db.CostCategories
            .Where(c => c.CompanyId == request.CompanyId)
            .ToDictionaryAsync(c => c.Id, c => c.Name, cancellationToken);

        // Parent names come only from this company's centres loaded above. A parent id not found
        // among them gives a null name.
        var centreNames = centres.ToDictionary(c => c.Id, c => c.Name);

        return centres
            .Select(c => new CostCentreDto(
                c.Id,
                c.Name,
                c.CostCategoryId,
                categoryNames.GetValueOrDefault(c.CostCategoryId, "(unknown)"),
                c.ParentCostCentreId,
                c.ParentCostCentreId is { } parentId
                    ? centreNames.GetValueOrDefault(parentId)
                    : null))
            .ToList();
    }
}
