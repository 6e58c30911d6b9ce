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
    private readonly IErpDbContext _dbContext;

    public GetMarketStockByCodeQueryHandler(IErpDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Matches the code exactly as given, with no trimming or case folding, so a lowercase or
    /// padded code finds nothing. If several rows shared a code, the first one the database returns
    /// would be used, since no ordering is applied.
    /// </summary>
    public async Task<Result<MarketStockItemDto>> Handle(GetMarketStockByCodeQuery request, CancellationToken cancellationToken)
    {
        // Group and unit names are read through the projection, so one query returns them and a
        // missing group or unit gives null instead of failing.
        var item = await _dbContext.StockItems
            .Where(x => x.Code == request.Code)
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
            .FirstOrDefaultAsync(cancellationToken);

        // A missing code is reported as a failed result carrying the code in its message, never as
        // a thrown exception or a null success.
        if (item is null)
        {
            return Result<MarketStockItemDto>.Failure($"Stock item with code '{request.Code}' not found.");
        }

        return Result<MarketStockItemDto>.Success(item);
    }
}
