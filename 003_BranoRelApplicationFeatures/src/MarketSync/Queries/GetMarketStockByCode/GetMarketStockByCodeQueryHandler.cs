/*
 * Finds one stock item by exact PartNumber and projects it the same way as the full catalog. When
 * no row matches, it returns a Failure. Otherwise it sends that single item through
 * WithCurrentStockAsync to get its current stock.
 */
using System.Threading;
using System.Threading.Tasks;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Queries.GetMarketStockByCode;

/// <summary>
/// Handler for lookup of a single stock item by exact code.
/// </summary>
public class GetMarketStockByCodeQueryHandler : IRequestHandler<GetMarketStockByCodeQuery, Result<MarketStockItemDto>>
{
    private readonly IApplicationDbContext _dbContext;

    public GetMarketStockByCodeQueryHandler(IApplicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Request.Code is used as given, with no trimming or case change. The only failure returned is
    /// for a code that is not found.
    /// </summary>
    public async Task<Result<MarketStockItemDto>> Handle(GetMarketStockByCodeQuery request, CancellationToken cancellationToken)
    {
        // FirstOrDefaultAsync takes one row with no ordering. If several items share a PartNumber,
        // which one comes back is up to the database.
        var row = await _dbContext.StockItems
            .Where(x => x.PartNumber == request.Code)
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
            .FirstOrDefaultAsync(cancellationToken);

        // A null here means no PartNumber equalled the code, so the stock step is skipped.
        if (row is null)
        {
            return Result<MarketStockItemDto>.Failure($"Stock item with code '{request.Code}' not found.");
        }

        // The domain stores no current stock, so it is worked out from posted movements as the
        // item export does.
        var item = (await ExportMarketItemsQueryHandler.WithCurrentStockAsync(
            _dbContext, [(row.CompanyId, row.Item)], cancellationToken))[0];

        // The stock step was given a one-element collection, so [0] is the updated copy of this
        // item.
        return Result<MarketStockItemDto>.Success(item);
    }
}
