/*
 * Answers a MediatR query for one company's cost categories: the handler filters the database
 * context's categories by company id, sorts them by name and turns each into a DTO holding its id,
 * name and two allocation flags.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.CostCentres.Dtos;

namespace BranoRel.Application.Features.CostCentres.Queries;

/// <summary>All cost categories of a company, ordered by name.</summary>
public record GetCostCategoriesQuery(Guid CompanyId) : IRequest<IReadOnlyCollection<CostCategoryDto>>, ICompanyScopedRequest;

public class GetCostCategoriesQueryHandler : IRequestHandler<GetCostCategoriesQuery, IReadOnlyCollection<CostCategoryDto>>
{
    private readonly IApplicationDbContext _db;

    public GetCostCategoriesQueryHandler(IApplicationDbContext db) => _db = db;

    /// <summary>
    /// Filtering, sorting and projection are composed before ToListAsync, so they run as one query.
    /// A company with no categories gets an empty list.
    /// </summary>
    public async Task<IReadOnlyCollection<CostCategoryDto>> Handle(GetCostCategoriesQuery request, CancellationToken cancellationToken)
        => await _db.CostCategories
            .Where(c => c.CompanyId == request.CompanyId)
            .OrderBy(c => c.Name)
            .Select(c => new CostCategoryDto(
                c.Id, c.Name, c.AllocateRevenueItems,
                c.AllocateNonRevenueItems))
            .ToListAsync(cancellationToken);
}
