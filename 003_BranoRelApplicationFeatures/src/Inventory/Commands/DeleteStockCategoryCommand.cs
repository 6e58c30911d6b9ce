using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Commands;

/// <summary>Command to delete a stock category. Deletion is blocked while the category is assigned to items or has subcategories.</summary>
/// <param name="CompanyId">Company the category belongs to (tenant safety).</param>
/// <param name="StockCategoryId">Category to delete.</param>
public record DeleteStockCategoryCommand(
    Guid CompanyId,
    Guid StockCategoryId
) : IRequest, ICompanyScopedRequest;

/// <summary>Deletes an empty stock category.</summary>
public class DeleteStockCategoryCommandHandler : IRequestHandler<DeleteStockCategoryCommand>
{
    private readonly IApplicationDbContext _db;

    public DeleteStockCategoryCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task Handle(DeleteStockCategoryCommand request, CancellationToken cancellationToken)
    {
        // Filtering by company as well as ID means a category from another company is reported as
        // not found.
        var category = await _db.StockCategories
            .FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId && c.Id == request.StockCategoryId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Inventory.StockCategory), request.StockCategoryId);

        // Guard: do not delete if any items use this category
        var hasItems = await _db.StockItems
            .AnyAsync(s => s.CompanyId == request.CompanyId && s.StockCategoryId == request.StockCategoryId, cancellationToken);

        // Items are checked before subcategories; a category failing both rules reports only the
        // item conflict.
        if (hasItems)
            throw new ConflictException("Cannot delete this stock category because it is assigned to one or more stock items.");

        // Guard: do not delete if there are subcategories
        var hasSubcategories = await _db.StockCategories
            .AnyAsync(c => c.CompanyId == request.CompanyId && c.ParentCategoryId == request.StockCategoryId, cancellationToken);

        // Only direct children are checked; a category with subcategories must be emptied from the
        // leaves upward.
        if (hasSubcategories)
            throw new ConflictException("Cannot delete this stock category because it has subcategories.");

        // Removal happens only after both guards pass, and nothing is written if either throws.
        _db.StockCategories.Remove(category);
        await _db.SaveChangesAsync(cancellationToken);
    }
}
