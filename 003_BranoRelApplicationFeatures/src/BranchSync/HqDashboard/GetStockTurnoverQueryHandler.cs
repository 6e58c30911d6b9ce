/*
 * Builds a stock turnover report for one company, either company-wide or for a single branch, over
 * an inclusive date range. Stock is valued at opening (the day before the start) and at closing
 * (the end date). Posted sales and POS invoice item lines up to the end date are loaded and
 * filtered by the decision scope. Lines inside the period are then costed at a seed purchase rate,
 * falling back to the closing average. Each active item with any opening, closing or cost value
 * gets a row with average stock, turnover, days of cover, days since last sale and a movement
 * status. The rows are then sorted and rolled up by status and by group.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

public sealed class GetStockTurnoverQueryHandler
    : IRequestHandler<GetStockTurnoverQuery, StockTurnoverDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;
    /// <summary>
    /// May be null; it is passed to DecisionScope.LoadAsync unchanged.
    /// </summary>
    private readonly ICurrentUserService? _user;
    public GetStockTurnoverQueryHandler(IApplicationDbContext db, ISender sender,
        ICurrentUserService? user = null) { _db = db; _sender = sender; _user = user; }

    public async Task<StockTurnoverDto> Handle(GetStockTurnoverQuery request, CancellationToken ct)
    {
        var toDate = request.ToDate;
        var fromDate = request.FromDate;
        // The day count is inclusive: end and start day numbers 30 apart give 31 days. A reversed
        // range gives 0, which makes Annual return 0 and every computed cover 0.
        var days = fromDate.DayNumber > toDate.DayNumber
            ? 0
            : toDate.DayNumber - fromDate.DayNumber + 1;

        // The returned hqId and allowed set feed DecisionScope.Counts, which filters the loaded
        // lines in memory after the query runs.
        var (hqId, allowed) = await DecisionScope.LoadAsync(_db, _user, request.CompanyId, request.BranchId, ct);
        // Opening is valued as of the day before fromDate, so movements on fromDate itself fall
        // inside the period.
        var opening = await StockValueAsync(request.CompanyId,
            fromDate.AddDays(-1), request.BranchId, ct);
        var closing = await StockValueAsync(request.CompanyId,
            toDate, request.BranchId, ct);

        // Billed lines are the item lines of posted sales bills.
        var lines = (await (from v in _db.Vouchers.AsNoTracking()
                            from r in v.ItemLines
                            where v.CompanyId == request.CompanyId && !v.IsDeleted && v.Status == VoucherStatus.Posted
                                  && (v.VoucherType.Category == VoucherCategory.Sales
                                      || v.VoucherType.Category == VoucherCategory.PosInvoice)
                                  && r.Quantity > 0
                                  && v.VoucherDate <= toDate
                            select new
                            {
                                // Lines are loaded from all dates up to toDate, not just from
                                // fromDate, so lastSale can see sales made before the period.
                                r.VoucherId,
                                r.StockItemId,
                                BilledQty = r.Quantity,
                                r.Amount,
                                v.BranchId,
                                v.VoucherDate,
                                v.VoucherType.Category
                            })
                .ToListAsync(ct))
            .Where(l => DecisionScope.Counts(l.BranchId, request.BranchId, hqId, allowed))
            .ToList();

        // Gives the latest billed date per item across every loaded line, including lines before
        // fromDate.
        var lastSale = lines
            .Where(l => l.Category != VoucherCategory.Memorandum)
            .GroupBy(l => l.StockItemId)
            .ToDictionary(g => g.Key, g => g.Max(x => x.VoucherDate));
        var inPeriod = lines.Where(l => l.VoucherDate >= fromDate).ToList();

        // GST-exclusive COST basis: prefer the actual purchase rate;
        // opening items fall back to the as-of average.
        var sv = await HqCostSeeds.LoadAsync(_db, request.CompanyId, false, ct);
        // Uses the item's PurchaseRate when positive, otherwise its OpeningStockRate.
        var seedRate = sv.ToDictionary(s => s.Id,
            s => s.PurchaseRate > 0m ? s.PurchaseRate : s.OpeningStockRate);

        var qtyOut = new Dictionary<Guid, decimal>();
        var cogsOut = new Dictionary<Guid, decimal>();
        var salesOut = new Dictionary<Guid, decimal>();
        foreach (var l in inPeriod)
        {
            // The seed rate wins when positive. Otherwise the closing average applies: closing
            // quantity 10 worth 250 gives 25. With neither, the rate is 0, so the line adds
            // quantity and sales but no cost.
            var rate = seedRate.TryGetValue(l.StockItemId, out var sr) && sr > 0m
                ? sr
                : closing.TryGetValue(l.StockItemId, out var co) && co.Qty != 0m
                    ? co.Value / co.Qty : 0m;
            qtyOut[l.StockItemId] = qtyOut.GetValueOrDefault(l.StockItemId) + l.BilledQty;
            cogsOut[l.StockItemId] = cogsOut.GetValueOrDefault(l.StockItemId) + l.BilledQty * rate;
            salesOut[l.StockItemId] = salesOut.GetValueOrDefault(l.StockItemId) + l.Amount;
        }

        // Rows are built only from active, non-deleted items, so billed lines for other items
        // never appear in the report.
        var items = await _db.StockItems.AsNoTracking()
            .Where(x => x.CompanyId == request.CompanyId && !x.IsDeleted && x.IsActive)
            .Select(x => new { x.Id, x.Name, x.ItemGroupId, Unit = x.Unit.Symbol })
            .ToListAsync(ct);

        var gname = await _db.StockItemGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId && !g.IsDeleted && g.IsActive)
            .ToDictionaryAsync(g => g.Id, g => g.Name, ct);

        var rows = new List<StockTurnoverRowDto>();
        foreach (var item in items)
        {
            // A missing item yields the default (0, 0) pair, so its value reads as 0.
            var open = opening.GetValueOrDefault(item.Id).Value;
            var close = closing.GetValueOrDefault(item.Id).Value;
            var itemCogs = cogsOut.GetValueOrDefault(item.Id);
            // Items with no opening value, no closing value and no cost in the period are left out
            // entirely.
            if (open == 0m && close == 0m && itemCogs == 0m) continue;

            // Example: opening 1000 and closing 3000 give an average of 2000. With cost 6000,
            // turnover is 3.00; over 90 days, cover is 2000 / 6000 × 90 = 30, which gives Fast.
            var avg = (open + close) / 2m;
            var turnover = avg > 0m
                ? Math.Round(itemCogs / avg, 2, MidpointRounding.AwayFromZero) : 0m;
            int? cover = itemCogs > 0m
                ? (int)Math.Round(avg / itemCogs * days, MidpointRounding.AwayFromZero)
                : null;
            DateOnly? last = lastSale.TryGetValue(item.Id, out var ls) ? ls : null;
            // Cover is null only when cost is zero or less, and that case is taken first as
            // Non-moving.
            var status = itemCogs <= 0m ? "Non-moving"
                : cover <= 30 ? "Fast"
                : cover <= 90 ? "Normal"
                : "Slow";
            string? group = item.ItemGroupId is Guid gid && gname.TryGetValue(gid, out var gn)
                ? gn : null;

            // The second-to-last argument is the number of days from the last sale to toDate, or
            // null if the item was never billed.
            rows.Add(new StockTurnoverRowDto(item.Id, item.Name, group!, item.Unit,
                open, close, closing.GetValueOrDefault(item.Id).Qty, avg,
                salesOut.GetValueOrDefault(item.Id), itemCogs, turnover, Annual(turnover), cover, last,
                last is { } d ? toDate.DayNumber - d.DayNumber : null, status));
        }

        // Non-moving rows come first, then Slow, Normal and Fast; within each status, higher
        // closing value comes first.
        rows = rows.OrderBy(r => r.Status switch
            {
                "Non-moving" => 0,
                "Slow" => 1,
                "Normal" => 2,
                _ => 3
            })
            .ThenByDescending(r => r.ClosingValue).ToList();

        var totalClose = DecisionScope.R(rows.Sum(r => r.ClosingValue));

        // Returns one status bucket with its item count, closing value and percentage share of
        // total closing value. For example, 250 out of 1000 gives 25.00; a zero total gives 0.
        StockTurnoverStatusDto StatusRow(string s)
        {
            var inS = rows.Where(r => r.Status == s).ToList();
            var v = inS.Sum(r => r.ClosingValue);
            var pct = totalClose == 0 ? 0m
                : Math.Round(v / totalClose * 100m, 2, MidpointRounding.AwayFromZero);
            return new StockTurnoverStatusDto(s, inS.Count, DecisionScope.R(v), pct);
        }

        // Rows without a group are pooled under "(no group)". Group cover is rounded to one
        // decimal, while item cover is a whole number of days.
        var groups = rows.GroupBy(r => r.Group ?? "(no group)")
            .Select(g =>
            {
                var agg = g.Sum(r => r.AverageValue);
                var gc = g.Sum(r => r.Cogs);
                return new StockTurnoverGroupDto(g.Key, g.Count(),
                    DecisionScope.R(g.Sum(r => r.ClosingValue)),
                    DecisionScope.R(agg), DecisionScope.R(gc),
                    agg > 0 ? Math.Round(gc / agg, 2, MidpointRounding.AwayFromZero) : 0m,
                    gc > 0
                        ? Math.Round(agg / gc * days, 1, MidpointRounding.AwayFromZero)
                        : null,
                    DecisionScope.R(g.Where(r => r.Status == "Non-moving")
                        .Sum(r => r.ClosingValue)));
            })
            .OrderByDescending(g => g.ClosingValue)
            .ToList();

        var totalAvg = rows.Sum(r => r.AverageValue);
        var totalCogs = rows.Sum(r => r.Cogs);
        var totalTurnover = totalAvg > 0 ? Math.Round(totalCogs / totalAvg, 2, MidpointRounding.AwayFromZero) : 0m;
        // Annual scales turnover to 365 days: 3.00 over 90 days gives 3 × 365 / 90 = 12.1666…,
        // which rounds to 12.17.
        return new StockTurnoverDto(fromDate, toDate, days, request.BranchId, request.FastDays, request.SlowDays,
            DecisionScope.R(totalClose), DecisionScope.R(totalAvg), DecisionScope.R(totalCogs),
            totalTurnover, Annual(totalTurnover),
            totalCogs > 0 ? Math.Round(totalAvg / totalCogs * days, 1, MidpointRounding.AwayFromZero) : null,
            new[] { StatusRow("Fast"), StatusRow("Normal"),
            StatusRow("Slow"), StatusRow("Non-moving") },
            groups, rows);

        // The period's turnover scaled to a 365-day year.
        decimal Annual(decimal turnover) =>
            days > 0 ? Math.Round(turnover * 365m / days, 2, MidpointRounding.AwayFromZero) : 0m;
    }

    /// <summary>As-of base list, already branch-partitioned: company-wide
    /// when no branch is given, else the branch's quantities priced at the
    /// company valuation basis.</summary>
    private async Task<Dictionary<Guid, (decimal Qty, decimal Value)>> StockValueAsync(
        Guid companyId, DateOnly asOf, Guid? branchId, CancellationToken ct)
    {
        // The company-wide as-of list is fetched even for a branch, because its value divided by
        // quantity supplies the rate for pricing branch quantities.
        var company = await StockValuationCalculator.GetItemClosingAsOfAsync(
            _db, companyId, asOf, ct);
        if (branchId == null) return company;

        var wanted = branchId.Value;
        var result = new Dictionary<Guid, (decimal Qty, decimal Value)>();
        // Pages through the branch stock query 500 items at a time. The wanted branch's column
        // position is looked up again on each page.
        var page = 1;
        BranchStockDto chunk;
        do
        {
            chunk = await _sender.Send(new GetBranchStockQuery(
                companyId, Page: page, PageSize: 500, AsOf: asOf), ct);
            var branchIndex = chunk.Branches.ToList().FindIndex(x => x.BranchId == wanted);
            // If the wanted branch is not in a page's branch list, paging stops and only the items
            // collected so far are returned.
            if (branchIndex < 0) break;

            foreach (var item in chunk.Items)
            {
                var qty = item.Quantities[branchIndex];
                // Branch quantities of zero or below are skipped, so such items read as value 0.
                if (qty <= 0m) continue;
                // Branch quantities are priced on the company valuation basis.
                var rate = company.TryGetValue(item.StockItemId, out var co) && co.Quantity != 0m
                    ? co.Value / co.Quantity : 0m;
                result[item.StockItemId] = (qty, qty * rate);
            }
            // Example: with 1200 total items, pages 1, 2 and 3 are fetched; afterwards page is 4
            // and 3 × 500 = 1500 is not below 1200, so the loop ends.
            page++;
        } while ((page - 1) * 500 < chunk.TotalItems);

        return result;
    }
}
