/*
 * Returns the active stock categories of one company, sorted by name, as flat DTOs that carry each
 * parent's name beside its id.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Queries;

/// <summary>Lists product categories in alphabetical order.</summary>
public record GetStockCategoriesQuery(Guid CompanyId) : IRequest<IReadOnlyCollection<StockCategoryDto>>, ICompanyScopedRequest;

public class GetStockCategoriesQueryHandler(IApplicationDbContext db) : IRequestHandler<GetStockCategoriesQuery, IReadOnlyCollection<StockCategoryDto>>
{
    public async Task<IReadOnlyCollection<StockCategoryDto>> Handle(GetStockCategoriesQuery request, CancellationToken cancellationToken)
    {
        // Only active rows of the requested company pass the filter. The parent name is read
        // through the navigation inside the projection, so a root category yields null, and no
        // match gives an empty list.
        return await db.StockCategories
            .Include(c => c.ParentCategory)
            .Where(c => c.CompanyId == request.CompanyId && c.IsActive)
            .OrderBy(c => c.Name)
            .Select(c => new StockCategoryDto(c.Id, c.Name, c.Code, c.ParentCategoryId, c.ParentCategory != null ? c.ParentCategory.Name : null, c.ProductType, c.IsActive))
            .ToListAsync(cancellationToken);
    }
}
