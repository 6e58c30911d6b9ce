/*
 * Builds an item-wise gross profit report for one company over a date range. Per-item costing
 * results are computed up to ToDate and filtered to COGS events dated within the range. Each item
 * with at least one such event becomes one line with quantity, sales, COGS, profit and margin.
 * Each line is joined in memory to the item's name, unit and group. Lines are sorted by gross
 * profit, and totals are summed from them.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Inventory;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>Item-wise sales profitability report over a date range.</summary>
public record GetItemProfitabilityQuery(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate) : IRequest<ItemProfitabilityDto>, ICompanyScopedRequest;

public class GetItemProfitabilityQueryHandler : IRequestHandler<GetItemProfitabilityQuery, ItemProfitabilityDto>
{
    private readonly IApplicationDbContext _db;

    public GetItemProfitabilityQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<ItemProfitabilityDto> Handle(GetItemProfitabilityQuery request, CancellationToken cancellationToken)
    {
        // ToDate bounds the costing run; FromDate applies only to the event filter in the loop.
        Dictionary<Guid, ItemFifoResult> fifoByItem = await StockCostingCalculator.ComputeAsync(
            _db, request.CompanyId, asOfDate: request.ToDate, cancellationToken);

        // Load item metadata for all of the company's items once and join in memory.
        var stockItemsById = await _db.StockItems
            .AsNoTracking()
            .Include(s => s.Unit)
            .Include(s => s.ItemGroup)
            .Where(s => s.CompanyId == request.CompanyId)
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        var lines = new List<ItemProfitabilityLineDto>();

        foreach (var (itemId, fifo) in fifoByItem)
        {
            // Only COGS events whose sale date is inside the report window roll up.
            var cogsEvents = fifo.CogsEvents
                .Where(e => e.VoucherDate >= request.FromDate && e.VoucherDate <= request.ToDate)
                .ToList();
            // Items without an in-window COGS event get no line at all.
            if (cogsEvents.Count == 0)
            {
                continue;
            }

            // A costed item missing from the map still produces a line, labelled "(unknown item)"
            // with a null unit symbol and null group.
            stockItemsById.TryGetValue(itemId, out var stockItem);
            decimal qty = cogsEvents.Sum(e => e.Quantity);
            decimal sales = cogsEvents.Sum(e => e.SalesValue);
            decimal cogs = cogsEvents.Sum(e => e.Cogs);
            decimal profit = sales - cogs;

            // Margin is rounded to two places away from zero: sales 300 and profit 100 give 33.33,
            // and zero sales gives 0 instead of a division error.
            lines.Add(new ItemProfitabilityLineDto(
                StockItemId: itemId,
                ItemName: stockItem?.Name ?? "(unknown item)",
                UnitSymbol: stockItem?.Unit?.Symbol,
                QuantitySold: qty,
                SalesValue: sales,
                Cogs: cogs,
                GrossProfit: profit,
                GrossProfitPercent: sales == 0
                    ? 0m
                    : Math.Round(profit / sales * 100m, 2, MidpointRounding.AwayFromZero),
                ItemGroupId: stockItem?.ItemGroupId,
                ItemGroupName: stockItem?.ItemGroup?.Name));
        }

        // Order lines by gross profit descending.
        lines = lines.OrderByDescending(l => l.GrossProfit).ToList();

        // Totals come from the emitted lines, so they tie out to the rows shown, and the overall
        // percent is weighted by sales rather than averaged over lines.
        decimal totalSales = lines.Sum(l => l.SalesValue);
        decimal totalCogs = lines.Sum(l => l.Cogs);
        decimal totalProfit = totalSales - totalCogs;
        decimal totalPct = totalSales == 0 ? 0m : Math.Round(totalProfit / totalSales * 100m, 2, MidpointRounding.AwayFromZero);

        return new ItemProfitabilityDto(
            FromDate: request.FromDate,
            ToDate: request.ToDate,
            Lines: lines,
            TotalSalesValue: totalSales,
            TotalCogs: totalCogs,
            TotalGrossProfit: totalProfit,
            GrossProfitPercent: totalPct);
    }
}
