/*
 * Builds a margin explanation for one stock item of one company over a date range, listing its
 * sales with cost sources and comparing totals under every margin costing method. The item and the
 * company's costing policy are loaded first; missing either raises NotFoundException. The costing
 * calculator is then run for this item alone, trimmed to the range by FilterRange. Sale rows,
 * overall totals, a rate-based margin and per-method totals are then assembled into one
 * MarginExplainDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetMarginExplainQueryHandler : IRequestHandler<GetMarginExplainQuery, MarginExplainDto>
{
    private readonly IApplicationDbContext _db;
    public GetMarginExplainQueryHandler(IApplicationDbContext db) { _db = db; }

    public async Task<MarginExplainDto> Handle(GetMarginExplainQuery request, CancellationToken cancellationToken)
    {
        // The item must belong to the requested company, so an id from another company also ends
        // in NotFoundException.
        var item = await _db.StockItems.AsNoTracking().Include(s => s.Unit)
            .FirstOrDefaultAsync(s => s.Id == request.StockItemId && s.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(StockItem), request.StockItemId);

        // Current resolved costing policy (company method + production cost basis).
        var info = await _db.Companies.AsNoTracking().Where(c => c.Id == request.CompanyId)
            .Select(c => new { c.MarginCostingMethod, c.ProductionCostBasis }).FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.Company), request.CompanyId);
        // The effective method and production cost from the resolved policy drive every calculator
        // run below.
        var resolved = MarginCostingInfo.Build(info.MarginCostingMethod, info.ProductionCostBasis);
        var options = new MarginCostingOptions(resolved.EffectiveMethod, resolved.EffectiveProductionCost);

        // A reversed range is swapped, e.g. From 31 Mar and To 1 Mar become from 1 Mar and to 31
        // Mar.
        var from = request.FromDate <= request.ToDate ? request.FromDate : request.ToDate;
        var to = request.FromDate <= request.ToDate ? request.ToDate : request.FromDate;

        // Scope the costing run to this item only.
        var tracked = new[] { item.Id };
        // Has no lower date bound: any posted manufacturing journal up to `to` with an inward line
        // for this item sets the flag.
        var used = await _db.Vouchers.AsNoTracking().AnyAsync(v => v.CompanyId == request.CompanyId
            && v.Status == VoucherStatus.Posted && v.VoucherDate <= to
            && v.VoucherType!.Category == VoucherCategory.ManufacturingJournal
            && v.ItemLines.Any(il => il.IsInward && il.StockItemId == item.Id), cancellationToken);
        // The calculator takes no start date, so its results are narrowed to the range afterwards
        // by FilterRange.
        var fifo = await StockCostingCalculator.ComputeAsync(_db, request.CompanyId, to, cancellationToken, tracked, options);

        var events = FilterRange(fifo, item, from, to);

        // A source dated DateOnly.MinValue is reported with a null date; source rates round to 4
        // places, amounts to 2.
        var sales = events.Select(e => new MarginExplainSaleDto(
            e.VoucherId, e.VoucherDate, e.VoucherNumber, e.Category, e.Quantity,
            e.SalesValue, Math.Round(e.Cogs, 2, MidpointRounding.AwayFromZero),
            Math.Round(e.GrossProfit, 2, MidpointRounding.AwayFromZero),
            Percent(e.GrossProfit, e.SalesValue),
            (e.Sources ?? Array.Empty<CostSource>()).Select(s => new MarginCostSourceDto(
                s.SourceVoucherId,
                s.SourceDate == DateOnly.MinValue ? (DateOnly?)null : s.SourceDate,
                s.SourceVoucherNumber, s.SourceCategory, s.SourceTypeName,
                s.Quantity, Math.Round(s.Rate, 4, MidpointRounding.AwayFromZero),
                Math.Round(s.Amount, 2, MidpointRounding.AwayFromZero), s.Note)).ToList()
        )).ToList();

        // Totals sum unrounded event values and are rounded only at the end, so they can differ by
        // cents from the sum of rounded rows.
        var qtySold = events.Sum(e => e.Quantity);
        var sales_value = events.Sum(e => e.SalesValue);
        var cogs = events.Sum(e => e.Cogs);
        // Falls back to the opening stock rate when the purchase rate is zero or less. E.g. sales
        // 1000, quantity 10, rate 80 gives 1000 − 800 = 200, which is 20%.
        var rate = item.PurchaseRate > 0 ? item.PurchaseRate : item.OpeningStockRate;
        var opening = (sales_value) - qtySold * rate;

        var methodTotals = new List<MarginMethodTotalDto>();
        foreach (var m in Enum.GetValues<MarginCostingMethod>())
        {
            // The active method reuses the events already computed; every other enum value costs
            // one more full calculator run with the same production cost.
            var mEvents = m == options.Method
                ? events
                : FilterRange(await StockCostingCalculator.ComputeAsync(_db, request.CompanyId, to, cancellationToken, tracked,
                    new MarginCostingOptions(m, options.ProductionCost)), item, from, to);
            var mCogs = mEvents.Sum(e => e.Cogs);
            var mGp = mEvents.Sum(e => e.SalesValue) - mCogs;
            methodTotals.Add(new MarginMethodTotalDto(
                m.ToString(), MarginCostingInfo.Name(m),
                Math.Round(mCogs, 2, MidpointRounding.AwayFromZero),
                Math.Round(mGp, 2, MidpointRounding.AwayFromZero),
                Percent(mGp, mEvents.Sum(e => e.SalesValue)),
                m == options.Method));
        }

        return new MarginExplainDto(
            item.Id, item.Name, item.Unit?.Symbol, from, to, resolved,
            item.PurchaseRate, item.SalesRate,
            used,
            qtySold,
            Math.Round(sales_value, 2, MidpointRounding.AwayFromZero),
            Math.Round(cogs, 2, MidpointRounding.AwayFromZero),
            Math.Round(sales_value - cogs, 2, MidpointRounding.AwayFromZero),
            Percent(sales_value - cogs, sales_value),
            Math.Round(opening, 2, MidpointRounding.AwayFromZero),
            Percent(opening, sales_value),
            sales, methodTotals);
    }

    /// <summary>
    /// Date bounds are inclusive; an item missing from the results yields an empty list.
    /// </summary>
    private static List<CogsEvent> FilterRange(Dictionary<Guid, ItemFifoResult> results, StockItem item, DateOnly from, DateOnly to)
        => results.TryGetValue(item.Id, out var result)
            ? result.CogsEvents.Where(e => e.VoucherDate >= from && e.VoucherDate <= to).ToList()
            : new List<CogsEvent>();

    /// <summary>
    /// A zero whole gives 0 rather than dividing; e.g. part 25 of 200 gives 12.5.
    /// </summary>
    private static decimal Percent(decimal part, decimal whole) => whole == 0 ? 0m : Math.Round(part / whole * 100m, 2, MidpointRounding.AwayFromZero);
}
