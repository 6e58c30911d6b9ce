/*
 * Builds the full market catalog, with active and inactive items alike. Each stock item is
 * projected in the database into a MarketStockItemDto paired with its CompanyId. The pairs then go
 * to ExportMarketItemsQueryHandler.WithCurrentStockAsync for the current stock figure. In the
 * projection, both OpeningStockQuantity and CurrentStockQuantity are filled from OpeningStockQty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Queries.GetMarketStock;

/// <summary>
/// Handler for obtaining full item catalogs safely sliced to exclude internal fields.
/// </summary>
public class GetMarketStockQueryHandler : IRequestHandler<GetMarketStockQuery, Result<List<MarketStockItemDto>>>
{
    /// <summary>
    /// Set once by the constructor and shared by the catalog query and the stock step.
    /// </summary>
    private readonly IApplicationDbContext _dbContext;

    public GetMarketStockQueryHandler(IApplicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// No filter is applied, so every row in StockItems is sent. The result is always Success here,
    /// since no failure branch exists.
    /// </summary>
    public async Task<Result<List<MarketStockItemDto>>> Handle(GetMarketStockQuery request, CancellationToken cancellationToken)
    {
        // A blank or whitespace PartNumber falls back to the first 8 characters of the Id in upper
        // case, so Id 3f2a9c1b-… gives Code 3F2A9C1B. A missing GST rate is sent as 0, and a
        // missing group or unit as a null name.
        var rows = await _dbContext.StockItems
            .Select(x => new
            {
                x.CompanyId,
                Item = new MarketStockItemDto(
                    x.Id,
                    string.IsNullOrWhiteSpace(x.PartNumber) ? x.Id.ToString().Substring(0, 8).ToUpperInvariant() : x.PartNumber,
                    x.Name,
                    x.ItemGroupId,
                    x.ItemGroup != null ? x.ItemGroup.Name : null,
                    x.UnitId,
                    x.Unit != null ? x.Unit.Symbol : null,
                    x.HsnCode,
                    x.GstRatePercent ?? 0m,
                    x.PurchaseRate,
                    x.SalesRate,
                    x.OpeningStockQty,
                    x.OpeningStockQty,
                    x.ReorderLevel,
                    x.IsActive)
            })
            .ToListAsync(cancellationToken);

        // The domain stores no current stock, so it is worked out from posted movements as the
        // item export does.
        var items = await ExportMarketItemsQueryHandler.WithCurrentStockAsync(
            _dbContext, rows.Select(r => (r.CompanyId, r.Item)), cancellationToken);

        // The list comes from the stock step rather than straight from the projection.
        return Result<List<MarketStockItemDto>>.Success(items);
    }
}
