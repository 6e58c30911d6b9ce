using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Queries.GetMarketStockDelta;

/// <summary>
/// Handler returning stock item delta modified since timestamp.
/// </summary>
public class GetMarketStockDeltaQueryHandler : IRequestHandler<GetMarketStockDeltaQuery, Result<List<MarketStockItemDto>>>
{
    private readonly IApplicationDbContext _dbContext;

    public GetMarketStockDeltaQueryHandler(IApplicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// The comparison with LastSync is inclusive, so items changed exactly at that moment are sent
    /// again. Deactivated items are included, letting the client see that an item was switched off.
    /// </summary>
    public async Task<Result<List<MarketStockItemDto>>> Handle(GetMarketStockDeltaQuery request, CancellationToken cancellationToken)
    {
        // LastSync is compared with UpdatedAt as given, with no conversion, so the caller must
        // pass it in the same time zone that UpdatedAt is stored in.
        // The last change, or the creation of a row never changed, is compared with LastSync read
        // as a UTC time.
        var lastSync = new DateTimeOffset(DateTime.SpecifyKind(request.LastSync, DateTimeKind.Utc));
        var rows = await _dbContext.StockItems
            .Where(x => (x.LastModifiedAtUtc ?? x.CreatedAtUtc) >= lastSync)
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

        return Result<List<MarketStockItemDto>>.Success(items);
    }
}
