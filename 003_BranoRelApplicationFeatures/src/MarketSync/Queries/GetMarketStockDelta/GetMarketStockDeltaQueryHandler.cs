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
    private readonly IErpDbContext _dbContext;

    public GetMarketStockDeltaQueryHandler(IErpDbContext dbContext)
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
        var items = await _dbContext.StockItems
            .Where(x => x.UpdatedAt >= request.LastSync)
            .Select(x => new MarketStockItemDto(
                x.Id,
                x.Code,
                x.Name,
                x.GroupId,
                x.Group != null ? x.Group.Name : null,
                x.UnitId,
                x.Unit != null ? x.Unit.UnitCode : null,
                x.HsnCode,
                x.GstRate,
                x.StandardCost,
                x.StandardSellingPrice,
                x.OpeningStockQuantity,
                x.CurrentStockQuantity,
                x.ReorderLevel,
                x.IsActive))
            .ToListAsync(cancellationToken);

        return Result<List<MarketStockItemDto>>.Success(items);
    }
}
