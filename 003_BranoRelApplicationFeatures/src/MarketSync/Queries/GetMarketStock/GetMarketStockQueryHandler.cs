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
    private readonly IErpDbContext _dbContext;

    public GetMarketStockQueryHandler(IErpDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// The whole catalogue is returned with no paging and no filter on IsActive, so deactivated
    /// items also reach the client and can be hidden there.
    /// </summary>
    public async Task<Result<List<MarketStockItemDto>>> Handle(GetMarketStockQuery request, CancellationToken cancellationToken)
    {
        // The projection picks only the fields of the transfer record, so columns outside it are
        // never read. Group and unit names come from the same query and are null when the link is
        // missing.
        var items = await _dbContext.StockItems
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
