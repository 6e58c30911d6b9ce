/*
 * Lists a company's stock items, optionally filtered by a search term, and maps each one to a
 * StockItemDto. Items are loaded untracked with their units, group and category and ordered by
 * name. StockValuationCalculator then supplies a rate and quantity per item id, and these go into
 * the DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Reports.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Queries;

public record GetStockItemsQuery(Guid CompanyId, string? SearchTerm) : IRequest<IReadOnlyCollection<StockItemDto>>, ICompanyScopedRequest;

public class GetStockItemsQueryHandler : IRequestHandler<GetStockItemsQuery, IReadOnlyCollection<StockItemDto>>
{
  private readonly IApplicationDbContext _db;

  public GetStockItemsQueryHandler(IApplicationDbContext db)
  {
    _db = db;
  }

  public async Task<IReadOnlyCollection<StockItemDto>> Handle(GetStockItemsQuery request, CancellationToken cancellationToken)
  {
    var query = _db.StockItems.AsNoTracking()
      .Include(s => s.Unit)
      .Include(s => s.AlternateUnit)
      .Include(s => s.ItemGroup)
      .Include(s => s.StockCategory)
      .Where(s => s.CompanyId == request.CompanyId);

    // A blank or whitespace-only term applies no filter, so every item of the company is returned.
    if (!string.IsNullOrWhiteSpace(request.SearchTerm))
    {
      // Name, aliases and part number match on a substring, but the barcode must equal the term
      // exactly; null aliases, part numbers and barcodes never match.
      query = query.Where(s =>
        s.Name.Contains(request.SearchTerm)
        || (s.Aliases != null && s.Aliases.Contains(request.SearchTerm))
        || (s.PartNumber != null && s.PartNumber.Contains(request.SearchTerm))
        || (s.Barcode != null && s.Barcode == request.SearchTerm));
    }

    var items = await query.OrderBy(s => s.Name).ToListAsync(cancellationToken);

    // Valuation runs on the already filtered list and returns figures keyed by item id.
    var valuation = await StockValuationCalculator.GetItemValuationRatesAndQuantitiesAsync(_db, request.CompanyId, items, cancellationToken);

    return items.Select(s =>
    {
      // Items missing from the valuation fall back to opening figures: an opening rate of 0 and a
      // purchase rate of 50 give a rate of 50 with the opening quantity.
      var val = valuation.TryGetValue(s.Id, out var v) ? v : (Rate: s.OpeningStockRate > 0 ? s.OpeningStockRate : s.PurchaseRate, Quantity: s.OpeningStockQty);
      // The category text prefers the item's own Category and otherwise uses the linked stock
      // category's name.
      return new StockItemDto(
        s.Id,
        s.Name,
        s.UnitId,
        s.Unit?.Symbol,
        s.HsnCode,
        s.GstRatePercent,
        s.SalesRate,
        s.PurchaseRate,
        s.OpeningStockQty,
        s.OpeningStockRate,
        val.Quantity,
        s.IsActive,
        StockItemAliasHelper.Parse(s.Aliases),
        s.PartNumber,
        s.Barcode,
        s.AlternateUnitId,
        s.AlternateUnit?.Symbol,
        s.AlternateUnitConversionFactor,
        s.ItemGroupId,
        s.ItemGroup?.Name,
        s.IsFavorite,
        s.Category ?? s.StockCategory?.Name,
        s.StockCategoryId,
        s.StockCategory?.Name,
        s.ProductType,
        s.UanCode,
        s.Moq,
        s.Material,
        s.NetWeight,
        s.GrossWeight,
        s.LeadTime,
        s.Description,
        val.Rate,
        s.CostingMethod,
        s.StandardCostsJson,
        s.Mrp,
        s.ReorderLevel);
    }).ToList();
  }
}
