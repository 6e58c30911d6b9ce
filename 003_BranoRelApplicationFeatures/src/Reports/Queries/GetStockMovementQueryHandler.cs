/*
 * Builds a per-item stock movement register for a date range, with opening stock, inward and
 * outward quantities and values, closing stock, profit on outward value, turnover figures and a
 * movement class. Handle runs three steps in order. LoadAsync fetches the company's stock items,
 * optionally narrowed by item ids, a group subtree or a category subtree, together with their
 * posted voucher item lines up to the end date. BuildLines replays each item's movements from its
 * master opening stock to find the balance at the start and end of the period, and calls
 * ClassifyMovement last. Summarise totals the lines into the report header. For methods other than
 * FIFO, the opening and closing values come from StockCostingEngine instead of the replay.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Stock Movement Report. Register per item for the period:
/// opening stock, inward / outward, and closing stock.
/// Inward/outward values keep their actual movement rate.
/// </summary>
public class GetStockMovementQueryHandler : IRequestHandler<GetStockMovementQuery, StockMovementDto>
{
    /// <summary>
    /// Only Handle uses this context; the static methods take the context as a parameter instead.
    /// </summary>
    private readonly IApplicationDbContext _db;

    public GetStockMovementQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<StockMovementDto> Handle(GetStockMovementQuery request, CancellationToken cancellationToken)
    {
        // Movements are loaded up to ToDate with no lower bound, because every earlier movement is
        // needed to rebuild the opening balance at FromDate.
        var source = await LoadAsync(_db, request.CompanyId, request.ToDate, request.StockItemIds,
            request.StockGroupId, cancellationToken);
        return Summarise(request.FromDate, request.ToDate, BuildLines(source, request.FromDate, request.ToDate));
    }

    /// <summary>Loads the company's stock items (optionally filtered by item, stock group
    /// or stock category, each with its descendants) and their posted voucher movements
    /// up to <paramref name="toDate"/>.</summary>
    public static async Task<StockMovementSource> LoadAsync(
        IApplicationDbContext db, Guid companyId, DateOnly toDate,
        IReadOnlyCollection<Guid>? stockItemIds, Guid? stockGroupId, CancellationToken cancellationToken,
        Guid? stockCategoryId = null)
    {
        var itemsQuery = db.StockItems.AsNoTracking()
            .Include(s => s.Unit)
            .Include(s => s.ItemGroup)
            .Include(s => s.StockCategory)
            .Where(s => s.CompanyId == companyId);
        // Becomes true once any filter narrows the item list; when it stays false, the movement
        // query keeps all item lines of the company's posted vouchers.
        var filtered = false;

        if (stockItemIds is { Count: > 0 })
        {
            // The ids are copied to a local list, which the query's Contains call is evaluated
            // against.
            var ids = stockItemIds.ToList();
            itemsQuery = itemsQuery.Where(s => ids.Contains(s.Id));
            filtered = true;
        }

        // A Guid.Empty group id is treated the same as no group filter. All of the company's
        // groups are loaded so the helper can expand the chosen group into its subtree in memory.
        if (stockGroupId is { } gid && gid != Guid.Empty)
        {
            var groups = await db.StockItemGroups.AsNoTracking()
                .Where(g => g.CompanyId == companyId)
                .ToListAsync(cancellationToken);
            var groupIds = GroupHierarchyHelper.StockGroupAndDescendants(groups, gid).ToList();
            // Items without a group never match once a group filter is applied. Combined with the
            // id filter, an item must pass both.
            itemsQuery = itemsQuery.Where(s => s.ItemGroupId != null && groupIds.Contains(s.ItemGroupId.Value));
            filtered = true;
        }

        // Same parent→child expansion for the Stock Category.
        if (stockCategoryId is { } cid && cid != Guid.Empty)
        {
            // Only the id and parent id are needed to walk the category tree.
            var cats = await db.StockCategories.AsNoTracking()
                .Where(c => c.CompanyId == companyId)
                .Select(c => new { c.Id, c.ParentCategoryId })
                .ToListAsync(cancellationToken);
            // Fixed-point expansion: each pass adds every category whose parent is already in the
            // set, and the loop repeats until a pass adds nothing. Take a chain A→B→C listed as C,
            // B. Pass one skips C and adds B. Pass two adds C. Pass three adds nothing, so the
            // loop stops. Because HashSet.Add returns false for ids already present, a parent
            // cycle cannot keep the loop running.
            var ids = new HashSet<Guid> { cid };
            var changed = true;
            while (changed)
            {
                changed = false;
                foreach (var c in cats)
                    if (c.ParentCategoryId is { } pc && ids.Contains(pc) && ids.Add(c.Id))
                        changed = true;
            }

            var categoryIds = ids.ToList();
            // Items without a category never match. This filter is ANDed with any item or group
            // filter above.
            itemsQuery = itemsQuery.Where(s => s.StockCategoryId != null && categoryIds.Contains(s.StockCategoryId.Value));
            filtered = true;
        }

        var items = await itemsQuery.ToListAsync(cancellationToken);
        var itemIds = items.Select(i => i.Id).ToList();

        // Only posted vouchers dated on or before toDate count. VoucherType is included because
        // its Category decides how each line is treated.
        var vouchersQuery = db.Vouchers.AsNoTracking()
            .Include(v => v.VoucherType)
            .Where(v => v.CompanyId == companyId
                     && v.Status == VoucherStatus.Posted
                     && v.VoucherDate <= toDate);

        // Both branches project the same shape. The filtered branch keeps only lines for the items
        // loaded above.
        var movements = filtered
            ? await vouchersQuery
                .SelectMany(v => v.ItemLines
                    .Where(il => itemIds.Contains(il.StockItemId))
                    .Select(il => new
                    {
                        il.StockItemId,
                        v.VoucherDate,
                        v.CreatedAtUtc,
                        v.VoucherNumber,
                        Category = v.VoucherType.Category,
                        il.Quantity,
                        il.Rate,
                        il.Amount,
                        il.IsInward,
                    }))
                .ToListAsync(cancellationToken)
            : await vouchersQuery
                .SelectMany(v => v.ItemLines
                    .Select(il => new
                    {
                        il.StockItemId,
                        v.VoucherDate,
                        v.CreatedAtUtc,
                        v.VoucherNumber,
                        Category = v.VoucherType.Category,
                        il.Quantity,
                        il.Rate,
                        il.Amount,
                        il.IsInward,
                    }))
                .ToListAsync(cancellationToken);

        var rows = movements
            .Select(m => new StockMovementRow(
                m.StockItemId, m.VoucherDate, m.CreatedAtUtc, m.VoucherNumber, m.Category,
                m.Quantity, m.Rate, m.Amount, m.IsInward))
            .ToList();

        // Company valuation method + financial-year start month.
        var (companyMethod, fyStartMonth) = await BranoRel.Application.Features.Reports.Common.StockValuationCalculator
            .LoadCostingSettingsAsync(db, companyId, cancellationToken);

        // Rows are grouped per item and sorted by voucher date, then creation time, then voucher
        // number, so vouchers on the same day replay in a fixed order. Items with no movements
        // have no entry in ByItem.
        return new StockMovementSource
        {
            Items = items,
            ByItem = rows.GroupBy(m => m.StockItemId)
                .ToDictionary(g => g.Key,
                    g => g.OrderBy(m => m.VoucherDate).ThenBy(m => m.CreatedAtUtc).ThenBy(m => m.VoucherNumber).ToList()),
            CompanyMethod = companyMethod,
            FyStartMonth = fyStartMonth,
            ToDate = toDate
        };
    }

    /// <summary>
    /// Produces one line per item by replaying its movements. Lines with zero opening, inward,
    /// outward and closing quantity are dropped, and the rest are sorted by item name before
    /// classification.
    /// </summary>
    public static List<StockMovementLineDto> BuildLines(
        StockMovementSource source, DateOnly fromDate, DateOnly toDate)
    {
        var items = source.Items;

        // The costing engine's opening value is taken as of the day before the period starts.
        var openingAsOf = BranoRel.Application.Features.Reports.Common.StockCostingEngine.DayBefore(fromDate);
        // The day count includes both ends, so a one-day range gives 1. Math.Max keeps it at least
        // 1, which matters because it later divides the outward quantity.
        var periodDays = Math.Max(1, toDate.DayNumber - fromDate.DayNumber + 1);

        var result = items.Select(item =>
            {
            // Zero (or unset) opening rate → fall back to the purchase rate.
            var itemOpenRate = item.OpeningStockRate > 0 ? item.OpeningStockRate
                : item.PurchaseRate > 0 ? item.PurchaseRate : 0m;

            // The toDate filter is repeated because a source may have been loaded for a later
            // date. An item with no movements gets an empty list.
            var all = source.ByItem.GetValueOrDefault(item.Id, []).Where(m => m.VoucherDate <= toDate).ToList();

            // The replay starts from the item master's opening quantity, valued at the fallback
            // opening rate.
            var qty = item.OpeningStockQty;
            var value = qty * itemOpenRate;

            // startQty and startValue are snapshotted just before the first movement dated on or
            // after fromDate.
            var startQty = qty;     // running balance re-anchored at FromDate
            var startValue = value;
            var reanchored = false;

            // Receipt/issue split to mirror the valuation: a physical adjustment
            // is bucketed — positive into the period's receipts, negative into its
            // issues — so Opening + Inward − Outward keeps equalling the
            // Balance.
            decimal shortQ = 0, shortV = 0, adjQ = 0, adjV = 0;
            // Last purchase-side and sales-side dates; returns (debit and credit notes) are
            // excluded from them below.
            DateOnly? lastIn = null, lastOut = null;

            foreach (var m in all)
            {
                // The snapshot is taken before applying this movement, so the opening balance
                // includes only movements dated before fromDate.
                if (!reanchored && m.VoucherDate >= fromDate)
                {
                    startQty = qty;
                    startValue = value;
                    reanchored = true;
                }

                // The balance before the movement is kept so that the effect of a physical stock
                // voucher can be measured as a difference.
                var qBefore = qty;
                var vBefore = value;
                StockValuationCalculator.ApplyMovement(
                    ref qty, ref value, m.Category, m.IsInward, m.Quantity, m.Amount, m.Rate, itemOpenRate);

                // A physical stock voucher in the period counts as a surplus or a shortage.
                // Suppose it moves qty from 10 to 8: then dq = −2, and 2 units plus the value lost
                // go into the outward bucket.
                if (m.Category == VoucherCategory.PhysicalStock && m.VoucherDate >= fromDate)
                {
                    var dq = qty - qBefore;
                    var dv = value - vBefore;
                    if (dq > 0) { adjQ += dq; adjV += dv; }
                    else if (dq < 0) { shortQ += -dq; shortV += -dv; }
                }

                // IsInwardMovement also counts debit notes and IsOutwardMovement also counts
                // credit notes. The extra checks here keep returns from setting the last in or out
                // dates.
                if (m.Category != VoucherCategory.DebitNote
                    && IsInwardMovement(m.Category, m.IsInward))
                    lastIn = m.VoucherDate;
                if (m.Category != VoucherCategory.CreditNote
                    && IsOutwardMovement(m.Category, m.IsInward))
                    lastOut = m.VoucherDate;
            }

            // Opening = the balance at the start of the period (FromDate).
            // No movement on or after FromDate → opening = closing.
            if (!reanchored)
            {
                // No movement in the period means every movement predates fromDate, so the opening
                // equals the final replayed balance.
                startQty = qty;
                startValue = value;
            }

            // A non-positive opening quantity carries no opening value.
            if (startQty <= 0)
                startValue = 0;   // "value available" is only meaningful for stock on hand at start
            // Closing value is 0 for non-positive stock. Stock that is positive but has a
            // non-positive value is revalued at the opening rate: qty 5, value −3, rate 10 gives
            // 50.
            value = qty <= 0 ? 0 : value <= 0 ? qty * itemOpenRate : value;

            // Non-FIFO methods take the opening and closing values from the costing engine.
            var companyMethod = source.CompanyMethod;
            // The item's own costing method is resolved against the company default.
            var method = BranoRel.Application.Features.Reports.Common.StockCostingEngine
                .Resolve(item.CostingMethod, companyMethod);
            // The costing input gets the raw OpeningStockRate and PurchaseRate, not the fallback
            // rate computed above.
            var costInput = new BranoRel.Application.Features.Reports.Common.StockCostInput(
                item.OpeningStockQty, item.OpeningStockRate, item.PurchaseRate,
                BranoRel.Application.Features.Reports.Common.StockCostingMethodInfo.ParseStandardRates(
                    item.StandardCostsJson));
            // The events include pre-period movements, since the engine computes values as of a
            // date from the full history.
            var allEvents = all.Select(m => new BranoRel.Application.Features.Reports.Common.StockMovementEvent(
                    m.VoucherDate, m.Category, m.IsInward, m.Quantity, m.Rate, m.Amount))
                .ToList();
            // FIFO keeps the replayed values. Other methods overwrite both the opening value (as
            // of the day before fromDate) and the closing value (as of toDate).
            if (method != StockCostingMethod.Fifo)
            {
                startValue = BranoRel.Application.Features.Reports.Common.StockCostingEngine.Compute(
                    method, costInput, allEvents, openingAsOf, source.FyStartMonth)!.Value;
                value = BranoRel.Application.Features.Reports.Common.StockCostingEngine.Compute(
                    method, costInput, allEvents, toDate, source.FyStartMonth)!.Value;
            }

            // Closing rate; a negative closing quantity is valued at the shortage rate.
            var endRate = qty > 0
                ? value / qty
                : qty < 0
                    ? BranoRel.Application.Features.Reports.Common.StockCostingEngine
                        .ShortageRate(method, costInput, allEvents, toDate)
                    : 0;
            // endRate is value ÷ qty for positive stock, the engine's shortage rate for negative
            // stock, and 0 otherwise. A negative closing quantity is valued here: qty −3 at a
            // shortage rate of 12 gives −36; otherwise this is 0.
            var adjValue = qty < 0 ? qty * endRate : 0m;

            // Inward and outward totals use only movements dated on or after fromDate.
            var period = all.Where(m => m.VoucherDate >= fromDate).ToList();

            // Physical surpluses join purchases and inward stock journals; debit notes subtract.
            // inRate falls back to the opening rate unless both inward quantity and value are
            // positive.
            var inwardQty = period.Sum(m => GetInwardQuantity(m.Category, m.IsInward, m.Quantity)) + adjQ;
            var inwardValue = period.Sum(m => GetInwardAmount(m.Category, m.IsInward, m.Amount, m.Quantity, m.Rate)) + adjV;
            var inRate = inwardQty > 0 && inwardValue > 0
                ? inwardValue / inwardQty
                : itemOpenRate;

            // Physical shortages join sales and outward stock journals; credit notes subtract.
            var outwardQty = period.Sum(m => GetOutwardQuantity(m.Category, m.IsInward, m.Quantity)) + shortQ;
            var outwardValue = period.Sum(m => GetOutwardAmount(m.Category, m.IsInward, m.Amount, m.Quantity, m.Rate)) + shortV;
            // Out rate falls back to the item's sales rate when nothing went out.
            var outRate = outwardQty > 0 ? outwardValue / outwardQty : item.SalesRate;

            // Sales cost = outward qty × the inward rate (opening rate when
            // there is no inward rate).
            var blendRate = inRate > 0 ? inRate : itemOpenRate;
            // Suppose 4 units go out at a 10 inward rate and an outward value of 60. The cost is
            // then 40, the profit 20 and profitPercent 33.33.
            var outwardSalesCost = outwardQty * blendRate;

            // Profit is outward value minus this cost, so it can go negative when outward is
            // valued below the inward rate.
            var outwardSales = outwardValue - outwardSalesCost;
            var profitPercent = outwardValue != 0
                ? Math.Round(outwardSales / outwardValue * 100, 2, MidpointRounding.AwayFromZero)
                : 0;

            // Turnover ratio = outward qty / average stock qty in the period
            // (average of the opening and closing qty). Days-in-sale =
            // closing stock / (outward qty ÷ days in the period).
            var avgQty = (Math.Max(startQty, 0) + Math.Max(qty, 0)) / 2m;
            // Negative balances count as zero in the average. With opening 10 and closing 6, the
            // average is 8, so 16 units out gives turnover 2.00.
            var turnover = avgQty > 0 && outwardQty > 0 ? Math.Round(outwardQty / avgQty, 2, MidpointRounding.AwayFromZero) : (decimal?)null;
            // Closing stock divided by the average daily outward. For 16 out over 30 days with 6
            // in hand, 6 ÷ (16/30) = 11.25, which rounds to 11.
            var daysInSale = outwardQty > 0 && qty > 0 ? Math.Round(qty / (outwardQty / periodDays), 0, MidpointRounding.AwayFromZero) : (decimal?)null;
            // Days from the last sales-side date to toDate; null if there was none.
            int? lastOutDays = lastOut is { } lo ? toDate.DayNumber - lo.DayNumber : null;

            // Amounts are rounded to 2 decimals and rates mostly to 4 here, and Summarise later
            // adds up these rounded amounts. An item without a group is shown as "(Ungrouped)".
            return new StockMovementLineDto(

                item.Id,
                item.Name,
                item.Unit?.Symbol,
                item.ItemGroup?.Name ?? "(Ungrouped)",
                startQty,
                Math.Round(startValue, 2, MidpointRounding.AwayFromZero),
                inwardQty,
                Math.Round(inRate, 4, MidpointRounding.AwayFromZero),
                Math.Round(inwardValue, 2, MidpointRounding.AwayFromZero),
                outwardQty,
                Math.Round(outRate, 4, MidpointRounding.AwayFromZero),
                Math.Round(outwardValue, 2, MidpointRounding.AwayFromZero),
                qty,
                Math.Round(value, 2, MidpointRounding.AwayFromZero),
                Math.Round(blendRate, 2, MidpointRounding.AwayFromZero),
                Math.Round(outwardSalesCost, 2, MidpointRounding.AwayFromZero),
                Math.Round(outwardSales, 2, MidpointRounding.AwayFromZero),
                profitPercent,
                item.ItemGroupId,
                item.StockCategoryId,
                item.StockCategory?.Name ?? item.Category,
                lastIn,
                lastOut,
                lastOutDays,
                turnover, daysInSale,
                null,
                Math.Round(endRate, 4, MidpointRounding.AwayFromZero),
                Math.Round(adjValue, 2, MidpointRounding.AwayFromZero),
                BranoRel.Application.Features.Reports.Common.StockCostingMethodInfo.DisplayName(method)
            );
            }).Where(l => // drop any line with no quantity at all
            l.OpeningQty != 0 || l.InwardQty != 0 || l.OutwardQty != 0 || l.ClosingQty != 0).OrderBy(l => l.ItemName).ToList();

        // Classification keeps the name order and sets MovementClass on each line.
        return ClassifyMovement(result);
    }
    /// <summary>
    /// Movement class by materiality. Among items with outward movement, sorted
    /// by outward value descending then outward quantity descending (running
    /// total taken before each item): Fast while the running value is still
    /// below 70% of the total outward value; Medium from there up to 90%;
    /// Slow from 90% onwards. Items with no outward movement but with closing
    /// stock are Non-moving.
    /// </summary>
    public static List<StockMovementLineDto> ClassifyMovement(List<StockMovementLineDto> lines)
    {
        // Only items with outward quantity are ranked, and negative outward values count as 0 in
        // both the ranking and the total.
        var candidates = lines.Where(l => l.OutwardQty > 0)
            .OrderByDescending(l => Math.Max(l.OutwardValue, 0))
            .ThenByDescending(l => l.OutwardQty)
            .ToList();
        var totalOutwardValue = candidates.Sum(l => Math.Max(l.OutwardValue, 0));

        var classes = new Dictionary<Guid, string>();
        decimal runningValue = 0;
        foreach (var l in candidates)
        {
            // The running total covers only the items before this one, so the top item is Fast
            // whenever the total is positive. Outward values 60, 25, 10 and 5 (total 100) give
            // running shares 0, 0.60, 0.85 and 0.95, which classify as Fast, Fast, Medium and
            // Slow.
            var materialityPercent = totalOutwardValue > 0 ? runningValue / totalOutwardValue : 0;
            // When no candidate has a positive outward value, every candidate is Slow.
            classes[l.StockItemId] = totalOutwardValue <= 0 ? "Slow"
                : materialityPercent < 0.70m ? "Fast"
                : materialityPercent < 0.90m ? "Medium"
                : "Slow";
            runningValue += Math.Max(l.OutwardValue, 0);
        }

        // Items without a class become Non-moving if they hold positive closing stock; otherwise
        // their class is null.
        return lines.Select(l => l with
        {
            MovementClass = classes.TryGetValue(l.StockItemId, out var c) ? c
                : l.ClosingQty > 0 ? "Non-moving" : null,
        }).ToList();
    }

    /// <summary>
    /// Header totals are sums of the lines. The average rates are rounded to 2 decimals and are 0
    /// when the matching quantity is not positive. Profit percent is recomputed from the summed
    /// profit, not averaged across lines.
    /// </summary>
    public static StockMovementDto Summarise(
        DateOnly fromDate, DateOnly toDate, IReadOnlyList<StockMovementLineDto> lines)
    {
        var inwardQty = lines.Sum(l => l.InwardQty);
        var inwardValue = lines.Sum(l => l.InwardValue);
        var inRate = inwardQty > 0 ? Math.Round(inwardValue / inwardQty, 2, MidpointRounding.AwayFromZero) : 0;

        var outwardQty = lines.Sum(l => l.OutwardQty);
        var outwardValue = lines.Sum(l => l.OutwardValue);
        var outRate = outwardQty > 0 ? Math.Round(outwardValue / outwardQty, 2, MidpointRounding.AwayFromZero) : 0;

        var salesCostValue = lines.Sum(l => l.CostValue);
        var profitValue = lines.Sum(l => l.ProfitValue);
        var profitPercent = outwardValue != 0 ? Math.Round(profitValue / outwardValue * 100, 2, MidpointRounding.AwayFromZero) : 0;

        return new StockMovementDto(fromDate, toDate, lines,
            inwardQty, inRate, inwardValue,
            outwardQty, outRate, outwardValue,
            Math.Round(salesCostValue, 2, MidpointRounding.AwayFromZero),
            Math.Round(profitValue, 2, MidpointRounding.AwayFromZero),
            profitPercent);
    }

    /// <summary>
    /// Purchases add and debit notes subtract; stock journals count only when their line is inward.
    /// Every other category yields 0, including physical stock, which BuildLines adds separately.
    /// </summary>
    public static decimal GetInwardQuantity(VoucherCategory category, bool isInward, decimal quantity) => category switch
    {
        VoucherCategory.Purchase => quantity,
        VoucherCategory.DebitNote => -quantity,
        VoucherCategory.StockJournal => isInward ? quantity : 0,
        _ => 0
    };

    /// <summary>
    /// A non-positive posted amount is replaced by qty × rate: amount 0, qty 5 and rate 12 give 60.
    /// </summary>
    public static decimal GetInwardAmount(VoucherCategory category, bool isInward, decimal amount, decimal quantity, decimal rate)
    {
        var postedAmount = amount > 0 ? amount : quantity * rate;
        return category switch
        {
            VoucherCategory.Purchase => postedAmount,
            VoucherCategory.DebitNote => -postedAmount,
            VoucherCategory.StockJournal => isInward ? postedAmount : 0,
            _ => 0
        };
    }

    /// <summary>
    /// Mirrors the inward rule: sales add, credit notes subtract, and stock journals count only
    /// outward lines.
    /// </summary>
    public static decimal GetOutwardQuantity(VoucherCategory category, bool isInward, decimal quantity) => category switch
    {
        VoucherCategory.Sales => quantity,
        VoucherCategory.CreditNote => -quantity,
        VoucherCategory.StockJournal => !isInward ? quantity : 0,
        _ => 0
    };

    /// <summary>
    /// Uses the same qty × rate fallback as GetInwardAmount when the posted amount is not positive.
    /// </summary>
    public static decimal GetOutwardAmount(VoucherCategory category, bool isInward, decimal amount, decimal quantity, decimal rate)
    {
        var postedAmount = amount > 0 ? amount : quantity * rate;
        return category switch
        {
            VoucherCategory.Sales => postedAmount,
            VoucherCategory.CreditNote => -postedAmount,
            VoucherCategory.StockJournal => !isInward ? postedAmount : 0,
            _ => 0
        };
    }

    /// <summary>
    /// Debit notes count as inward here, though BuildLines does not let them set the last inward
    /// date.
    /// </summary>
    public static bool IsInwardMovement(VoucherCategory category, bool isInward) => category switch
    {
        VoucherCategory.Purchase => true,
        VoucherCategory.DebitNote => true,
        VoucherCategory.StockJournal => isInward,
        _ => false
    };

    /// <summary>
    /// Credit notes count as outward here, though BuildLines does not let them set the last outward
    /// date.
    /// </summary>
    public static bool IsOutwardMovement(VoucherCategory category, bool isInward) => category switch
    {
        VoucherCategory.Sales => true,
        VoucherCategory.CreditNote => true,
        VoucherCategory.StockJournal => !isInward,
        _ => false
    };
}
