using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

// ============================================================================
//  GetStockCostingQuery — read the company's stock-valuation method and the
//  number of products carrying their own override.
//
//  A single payload: the company-wide method, the effective method resolved
//  from it, the product-override count and the catalogue of methods so the UI
//  renders the selector without a second call.
// ============================================================================

public record GetStockCostingQuery(Guid CompanyId) : IRequest<StockCostingDto>, ICompanyScopedRequest;

/// <summary>
/// Resolves the company row for its single policy field, then counts the
/// company's products carrying a per-product override.
/// </summary>
public class GetStockCostingQueryHandler : IRequestHandler<GetStockCostingQuery, StockCostingDto>
{
    private readonly IApplicationDbContext _db;

    public GetStockCostingQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<StockCostingDto> Handle(GetStockCostingQuery request, CancellationToken cancellationToken)
    {
        // Projecting the single field keeps the query from loading the whole company row.
        var company = await _db.Companies.AsNoTracking()
            .Where(c => c.Id == request.CompanyId)
            .Select(c => new { c.StockCostingMethod })
            .FirstOrDefaultAsync(cancellationToken);

        // The projection yields null only when no company row matches, letting a missing company
        // surface as NotFoundException rather than a default method.
        if (company is null)
            throw new NotFoundException(nameof(Company), request.CompanyId);

        // Only non-null CostingMethod rows count as overrides; a product with none inherits the
        // company method, so zero means every product follows the company policy.
        var overrides = await _db.StockItems.AsNoTracking()
            .CountAsync(s => s.CompanyId == request.CompanyId && s.CostingMethod != null, cancellationToken);

        // Passing null as the product-level method resolves the company-wide default, so
        // "effective" is what a product without its own override gets, not any specific product's
        // method.
        var effective = StockCostingEngine.Resolve(null, company.StockCostingMethod);

        var options = StockCostingMethodInfo.All
            .Select(m => new StockCostingMethodOptionDto(m, StockCostingMethodInfo.DisplayName(m), StockCostingMethodInfo.Description(m)))
            .ToList();

        return new StockCostingDto(company.StockCostingMethod, effective, overrides, options);
    }
}
