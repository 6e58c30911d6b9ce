/*
 * Builds a one-call performance dashboard for a company by comparing monthly targets with actuals
 * taken from posted voucher item lines. The handler first fixes the reporting window from the
 * as-on date. It then loads stock items, stock groups, targets and voucher lines once, and does
 * all further work in memory. AggTarget.Build merges the targets of every month in the window into
 * one set of lines and cost figures. Each merged line is mapped to stock item ids, optionally
 * narrowed by a stock group subtree, and yields one sales row and one production row. Those rows
 * feed the GP/NP block and the summary, and a 12-month loop over the as-on year builds the trend
 * from the same lines.
 */
using System.Text.Json;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.Targets.Dtos;
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace BranoRel.Application.Features.AddOns.Targets.Queries;

/// <summary>
/// "Target Performance": Item Category/Group Performance and Month Target v/s Actual in one call.
/// Actuals come from stock movements and the daily production/stock registers.
/// </summary>
public partial class GetTargetPerformanceDashboardQueryHandler
    : IRequestHandler<GetTargetPerformanceDashboardQuery, TargetPerformanceDashboardDto>
{
    private readonly IApplicationDbContext _db;
    // Instance-scoped (per handler), NOT a static field. The optional ctor arg lets callers without a
    // container pass a cache; otherwise a private one is created.
    private readonly IMemoryCache _cache;

    public GetTargetPerformanceDashboardQueryHandler(
        IApplicationDbContext db,
        IMemoryCache? cache = null)
    {
        _db = db;
        // Without a supplied cache each handler instance creates its own MemoryCache, so _cache is
        // never null.
        _cache = cache ?? new MemoryCache(new MemoryCacheOptions());
    }

    /// <summary>
    /// Defining half of a partial method with an accessibility modifier; C# requires the
    /// implementing declaration below to carry a matching signature.
    /// </summary>
    public partial Task<TargetPerformanceDashboardDto> Handle(
        GetTargetPerformanceDashboardQuery request, CancellationToken cancellationToken);

    public partial async Task<TargetPerformanceDashboardDto> Handle(
        GetTargetPerformanceDashboardQuery request, CancellationToken cancellationToken)
    {
        // AsOnDate defaults to today's local date, and the range defaults to the as-on month's
        // first day through the as-on date.
        var asOn = request.AsOnDate ?? DateOnly.FromDateTime(DateTime.Today);
        var monthStart = new DateOnly(asOn.Year, asOn.Month, 1);
        var from = request.FromDate ?? monthStart;
        var to = request.ToDate ?? asOn;
        var totalDays = DateTime.DaysInMonth(asOn.Year, asOn.Month);
        // daysElapsed is at least 1, so every later division by it is defined.
        var daysElapsed = Math.Clamp(asOn.Day, 1, totalDays);
        // Share of the as-on month already passed, used to pro-rate targets; on the 10th of a
        // 30-day month it is 10/30, so a target of 300 expects 100 by that date.
        decimal dayFactor = (decimal)daysElapsed / totalDays;

        var companyId = request.CompanyId;
        var stockItems = await _db.StockItems.AsNoTracking().Where(s => s.CompanyId == companyId).ToListAsync(cancellationToken);
        var stockGroups = await _db.StockItemGroups.AsNoTracking().Where(g => g.CompanyId == companyId).ToListAsync(cancellationToken);
        // Months become single integers so a range can cross a year end: month 12 of year Y gives
        // Y*12+11, and January of Y+1 gives Y*12+12.
        var fromKey = from.Year * 12 + from.Month - 1;
        var toKey = to.Year * 12 + to.Month - 1;
        // One query returns the whole as-on year plus any month inside the range, serving the
        // period aggregate, the yearly trend and the yearly P&L.
        var yearTargets = await _db.MonthlyTargets.AsNoTracking().Include(t => t.Items)
            .Where(t => t.CompanyId == companyId && (t.Year == asOn.Year
                || ((t.Year * 12 + t.Month - 1) >= fromKey && (t.Year * 12 + t.Month - 1) <= toKey)))
            .ToListAsync(cancellationToken);
        // Chronological order matters downstream: AggItem keeps the last month's price, and the
        // electricity ledger falls back to the first month that has one.
        var periodTargets = yearTargets.Where(t => t.Year * 12 + t.Month - 1 >= fromKey && t.Year * 12 + t.Month - 1 <= toKey)
            .OrderBy(t => t.Year).ThenBy(t => t.Month).ToList();
        // agg is null when no target month lies in the range, hence the ?. and ?? 0m guards that
        // follow.
        var agg = AggTarget.Build(periodTargets);

        // All posted item movements up to the end of the period (stock needs the whole history).
        var lines = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && v.Status == VoucherStatus.Posted && v.VoucherDate <= to)
            .SelectMany(v => v.ItemLines.Select(il => new
            {
                il.StockItemId, v.VoucherDate, v.VoucherType.Category, il.Quantity, il.Amount, il.IsInward
            }))
            .ToListAsync(cancellationToken);

        HashSet<Guid>? groupFilter = null;
        string? groupName = null;
        // groupName stays null when the id matches no loaded group; the filter covers items in
        // that group and all its descendant groups.
        if (request.StockGroupId is { } gid)
        {
            groupName = stockGroups.FirstOrDefault(g => g.Id == gid)?.Name;
            groupFilter = ItemsUnderGroup(gid, stockItems, stockGroups);
        }

        // Maps a merged target line to stock item ids. An explicit item wins, then a group
        // subtree, then a group matched by category name, then items matched by that name. An
        // empty set simply yields zero actuals.
        HashSet<Guid> Resolve(AggItem i)
        {
            if (i.StockItemId is { } sid) return new HashSet<Guid> { sid };
            if (i.StockItemGroupId is { } g) return ItemsUnderGroup(g, stockItems, stockGroups);
            var grp = TargetCategoryMatcher.FindMatchingGroup(i.ItemCategoryName, stockGroups);
            return grp != null ? ItemsUnderGroup(grp.Id, stockItems, stockGroups)
                : TargetCategoryMatcher.FindMatchingItems(i.ItemCategoryName, stockItems).Select(s => s.Id).ToHashSet();
        }

        var costs = MaterialCostResolver.Build(periodTargets, stockItems, stockGroups);
        var itemsById = stockItems.ToDictionary(s => s.Id);
        // Comparison windows are the same range a year and a month earlier; DateOnly.AddMonths
        // clamps to month end, so a range ending on the 31st ends a month back on that month's
        // last day.
        var lyFrom = from.AddYears(-1); var lyTo = to.AddYears(-1);
        var lmFrom = from.AddMonths(-1); var lmTo = to.AddMonths(-1);
        var sales = new List<SalesQuantityAnalysisRowDto>();
        var production = new List<ProductionAnalysisRowDto>();
        // Merged lines whose sales quantity, production quantity and sales value are all zero or
        // less get no row.
        foreach (var item in (agg?.Items ?? new List<AggItem>()).Where(HasAnyAggregatedTargetValue))
        {
            var ids = Resolve(item);
            // A line is kept when any of its items lies in the selected group, but its actuals
            // still use all of its ids.
            if (groupFilter != null && !ids.Overlaps(groupFilter)) continue;
            // own spans the full history up to the range end for the stock figure; inPeriod trims
            // it to the range for sales.
            var own = lines.Where(l => ids.Contains(l.StockItemId)).ToList();
            var inPeriod = own.Where(l => l.VoucherDate >= from).ToList();
            decimal SalesQty(DateOnly a, DateOnly b) => own.Where(l => l.VoucherDate >= a && l.VoucherDate <= b).Sum(l => NetSalesQty(l.Category, l.Quantity));
            decimal ProdQty(DateOnly a, DateOnly b) => own.Where(l => l.VoucherDate >= a && l.VoucherDate <= b && IsProductionMovement(l.Category, l.IsInward)).Sum(l => l.Quantity);
            var saleQty = inPeriod.Sum(l => NetSalesQty(l.Category, l.Quantity));
            var saleValue = inPeriod.Sum(l => NetSalesValue(l.Category, l.Amount));
            // Cost is net sold quantity times the resolved rate for that item on that voucher
            // date. Credit notes subtract, and lines whose item is not loaded are skipped.
            var cost = inPeriod.Where(l => itemsById.ContainsKey(l.StockItemId))
                .Sum(l => NetSalesQty(l.Category, l.Quantity) * costs.RateFor(itemsById[l.StockItemId], l.VoucherDate));
            // At least one day, so on the month's last day the outstanding quantity is not divided
            // by zero. For example, a target of 300 with 240 sold on day 30 of 30 needs 60 more.
            var remaining = Math.Max(totalDays - daysElapsed, 1);
            // Projections scale to the as-on month's day count: 100 sold by day 10 of 30 projects
            // 300 at 10 a day. Achievement is measured against the pro-rated target, here
            // 300*10/30 = 100, giving 100%.
            sales.Add(new SalesQuantityAnalysisRowDto(
                item.ItemCategoryName, item.StockItemId, item.StockItemGroupId, item.TargetSalesQuantity,
                SalesQty(lyFrom, lyTo), SalesQty(lmFrom, lmTo),
                Round(item.TargetSalesQuantity / totalDays), saleQty,
                saleQty != 0 ? Round(saleValue / saleQty) : 0m, Round(saleValue),
                Round(saleQty / daysElapsed * totalDays), Round(saleQty / daysElapsed),
                Round(Math.Max(item.TargetSalesQuantity - saleQty, 0m) / remaining),
                Percent(saleQty, item.TargetSalesQuantity * dayFactor),
                Round(cost), Round(saleValue - cost), Percent(saleValue - cost, saleValue),
                saleQty != 0 ? Round(cost / saleQty) : 0m, "Target/Item rate"));

            // Production counts only inward manufacturing-journal quantities dated within the
            // range.
            var prodQty = ProdQty(from, to);
            // Closing stock is signed movements over all history up to the range end plus each
            // resolved item's opening stock; opening 50, purchase 30 and sale 20 give 60.
            var stockQty = own.Sum(l => StockMovementSign(l.Category, l.IsInward) * l.Quantity)
                + ids.Where(itemsById.ContainsKey).Sum(id => itemsById[id].OpeningStockQty);
            // Stock value is the plain average of the loaded items' fallback rates times stock
            // quantity; rates 10 and 20 with stock 60 give 900. The divisor floor of 1 gives zero
            // value when no id is loaded.
            var stockValue = ids.Where(itemsById.ContainsKey).Sum(id => MaterialCostResolver.FallbackRate(itemsById[id]))
                / Math.Max(ids.Count(itemsById.ContainsKey), 1) * stockQty;
            production.Add(new ProductionAnalysisRowDto(
                item.ItemCategoryName, item.StockItemId, item.StockItemGroupId, item.TargetProductionQuantity,
                ProdQty(lyFrom, lyTo), ProdQty(lmFrom, lmTo), Round(item.TargetProductionQuantity / totalDays),
                prodQty, stockQty, Round(stockValue), Round(prodQty / daysElapsed * totalDays), Round(prodQty / daysElapsed),
                Round(Math.Max(item.TargetProductionQuantity - prodQty, 0m) / remaining),
                Percent(prodQty, item.TargetProductionQuantity * dayFactor)));
        }

        // GP / NP
        var targetGp = agg?.Items.Sum(i => i.ExpectedGpAmount) ?? 0m;
        // targetValue is the basis for both the target GP margin and the summary's sales-value
        // achievement.
        var targetValue = agg?.Items.Sum(i => i.ExpectedSalesValue) ?? 0m;
        var overheads = new List<CustomOverheadLineDto>();
        // Build only writes this JSON from a non-empty name-to-amount dictionary, so it reads back
        // in the same shape.
        if (agg?.CustomOverheadsJson is { } json)
            overheads = JsonSerializer.Deserialize<Dictionary<string, decimal>>(json)!.Select(kv => new CustomOverheadLineDto(kv.Key, kv.Value)).ToList();
        // Custom overheads enter both the expected and the actual expense totals at the same
        // amount.
        var overheadTotal = overheads.Sum(o => o.Amount);
        var expectedExpenses = (agg?.ExpectedLabourCost ?? 0m) + (agg?.ExpectedElectricityCost ?? 0m)
            + (agg?.ExpectedOtherExpenses ?? 0m) + (agg?.ExpectedGroupExpenses ?? 0m) + overheadTotal;
        // Build already replaced missing actuals with expected figures, so these ?? 0m defaults
        // only apply when agg is null.
        var actualExpenses = (agg?.ActualLabourCost ?? 0m) + (agg?.ActualElectricityCost ?? 0m)
            + (agg?.ActualOtherExpenses ?? 0m) + (agg?.ActualGroupExpenses ?? 0m) + overheadTotal;
        // Sums the already rounded row values, so totals can differ slightly from rounding the raw
        // sums.
        var actualSales = sales.Sum(r => r.SaleValueWithoutTax);
        var actualGp = sales.Sum(r => r.GpValue);
        // Net profit till date deducts only the elapsed share of actual expenses, while projected
        // month-end profit deducts them in full.
        var expensesTillDate = Round(actualExpenses * dayFactor);
        var projSales = Round(actualSales / daysElapsed * totalDays);
        var projGp = Round(actualGp / daysElapsed * totalDays);
        // The last two figures are GP margins in percent: target GP over target value, and actual
        // GP over actual sales.
        var gpNp = new MonthlyGpNpResultDto(
            targetGp, agg?.ExpectedLabourCost ?? 0m, agg?.ExpectedElectricityCost ?? 0m, agg?.ExpectedOtherExpenses ?? 0m,
            agg?.ExpectedGroupExpenses ?? 0m, expectedExpenses, targetGp - expectedExpenses,
            actualSales, actualGp, agg?.ActualLabourCost, agg?.ActualElectricityCost, agg?.ActualOtherExpenses,
            agg?.ActualGroupExpenses, expensesTillDate, actualGp - expensesTillDate,
            projSales, projGp, actualExpenses, projGp - actualExpenses,
            overheads.Count > 0 ? overheads : null, overheadTotal, Percent(targetGp, targetValue), Percent(actualGp, actualSales));

        // Totals come from the sales rows, so only merged lines that passed the value and group
        // filters count.
        var monthlyQty = sales.Sum(r => r.MonthTargetQty);
        var achievedQty = sales.Sum(r => r.SaleQtyTillDate);
        // Yearly P&L uses expected figures for every target month of the as-on year, whatever the
        // selected range.
        var yearlyPl = yearTargets.Where(t => t.Year == asOn.Year).Sum(t => t.Items.Sum(i => i.ExpectedGpAmount)
            - t.ExpectedLabourCost - t.ExpectedElectricityCost - t.ExpectedOtherExpenses - t.ExpectedGroupExpenses);
        var summary = new PerformanceSummaryDto(
            monthlyQty, Round(monthlyQty * dayFactor), achievedQty, Round(achievedQty / daysElapsed * totalDays),
            Percent(achievedQty, monthlyQty * dayFactor),
            targetValue, Round(targetValue * dayFactor), actualSales, projSales, Percent(actualSales, targetValue * dayFactor),
            gpNp.ExpectedNetProfit, gpNp.ProjectedMonthEndNetProfit, gpNp.ExpectedNetProfit,
            Round(gpNp.ExpectedNetProfit * dayFactor), gpNp.ActualNetProfitTillDate, yearlyPl);

        // Month-by-month trend of the as-on year.
        var yearly = new List<YearlyTrendAnalysisRowDto>();
        // Voucher lines stop at the range end, so months after it show zero actuals in the trend.
        for (var m = 1; m <= 12; m++)
        {
            var mFrom = new DateOnly(asOn.Year, m, 1);
            var mTo = mFrom.AddMonths(1).AddDays(-1);
            // A month without a target record contributes zero target quantity, value and
            // electricity.
            var t = yearTargets.FirstOrDefault(x => x.Year == asOn.Year && x.Month == m);
            // Here the group filter applies per voucher line, unlike the sales rows, which keep a
            // whole target line once any item overlaps.
            var monthLines = lines.Where(l => l.VoucherDate >= mFrom && l.VoucherDate <= mTo
                && (groupFilter == null || groupFilter.Contains(l.StockItemId))).ToList();
            var lyQty = lines.Where(l => l.VoucherDate >= mFrom.AddYears(-1) && l.VoucherDate <= mTo.AddYears(-1)
                && (groupFilter == null || groupFilter.Contains(l.StockItemId))).Sum(l => NetSalesQty(l.Category, l.Quantity));
            var tQty = t?.Items.Sum(i => i.TargetSalesQuantity) ?? 0m;
            var tValue = t?.Items.Sum(i => i.ExpectedSalesValue) ?? 0m;
            var aQty = monthLines.Sum(l => NetSalesQty(l.Category, l.Quantity));
            var aValue = monthLines.Sum(l => NetSalesValue(l.Category, l.Amount));
            var prod = monthLines.Where(l => IsProductionMovement(l.Category, l.IsInward)).Sum(l => l.Quantity);
            // A recorded actual electricity cost takes precedence over the expected one; cost per
            // produced unit is zero when nothing was produced.
            var bill = t == null ? 0m : t.ActualElectricityCost ?? t.ExpectedElectricityCost;
            // The label uses the current culture's short month name.
            yearly.Add(new YearlyTrendAnalysisRowDto(mFrom.ToString("MMM yyyy"), m, asOn.Year, lyQty, tQty, tValue, aQty, aValue,
                Percent(aQty, tQty), Percent(aValue, tValue), prod, bill, prod != 0 ? Round(bill / prod) : 0m));
        }

        // An explicit ledger in the request wins; otherwise the first period month that names one,
        // in chronological order.
        var ledgerId = request.ElectricityLedgerId ?? periodTargets.Select(t => t.ElectricityLedgerId).FirstOrDefault(id => id != null);
        var ledgerName = ledgerId == null ? null
            : await _db.Ledgers.AsNoTracking().Where(l => l.Id == ledgerId).Select(l => l.Name).FirstOrDefaultAsync(cancellationToken);

        // The final flag reports whether any voucher line falls between the range start and end.
        return new TargetPerformanceDashboardDto(
            asOn, from, to, asOn.Year, asOn.Month, totalDays, daysElapsed, totalDays - daysElapsed,
            request.StockGroupId, groupName, summary, sales, production, gpNp, yearly,
            ledgerId, ledgerName, false, lines.Any(l => l.VoucherDate >= from));
    }

    /// <summary>
    /// Two decimals with halves away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Round(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A zero or negative target yields 0 rather than a division; an actual of 45 against 60 gives
    /// 75.
    /// </summary>
    private static decimal Percent(decimal actual, decimal target) => target > 0m ? Round(actual / target * 100m) : 0m;

    /// <summary>
    /// Walks child groups breadth-first from groupId. The visited set stops revisits, so a parent
    /// cycle still terminates. It then returns the items whose group is in that set.
    /// </summary>
    private static HashSet<Guid> ItemsUnderGroup(Guid groupId,
        IReadOnlyCollection<Domain.Entities.Inventory.StockItem> items, IReadOnlyCollection<Domain.Entities.Inventory.StockItemGroup> groups)
    {
        var ids = new HashSet<Guid> { groupId };
        var queue = new Queue<Guid>(ids);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var g in groups.Where(g => g.ParentGroupId == current))
                if (ids.Add(g.Id)) queue.Enqueue(g.Id);
        }
        return items.Where(s => s.ItemGroupId.HasValue && ids.Contains(s.ItemGroupId.Value)).Select(s => s.Id).ToHashSet();
    }

    // ---- helpers ----

    private static bool IsProductionMovement(VoucherCategory category, bool isInward) =>
        category == VoucherCategory.ManufacturingJournal && isInward;

    /// <summary>
    /// Categories not listed leave stock unchanged.
    /// </summary>
    private static int StockMovementSign(VoucherCategory category, bool isInward) => category switch
    {
        VoucherCategory.Purchase              => +1,
        VoucherCategory.DebitNote             => +1,
        VoucherCategory.CreditNote            => +1,
        VoucherCategory.Sales                 => -1,
        VoucherCategory.DeliveryNote          => -1,
        VoucherCategory.PosInvoice            => -1,
        VoucherCategory.SalesOrder            => -1,
        VoucherCategory.StockJournal          => isInward ? +1 : -1,
        VoucherCategory.PhysicalStock         => isInward ? +1 : -1,
        VoucherCategory.ManufacturingJournal  => isInward ? +1 : -1,
        _                                     => 0,
    };

    // Net sales qty per VoucherCategory: decreases for SalesReturn.
    // Sign: +qty for Sales/Okta; −qty for SalesReturn.
    private static decimal NetSalesQty(VoucherCategory category, decimal quantity) => category switch
    {
        VoucherCategory.Sales                 => quantity,
        VoucherCategory.PosInvoice            => quantity,
        VoucherCategory.CreditNote            => -quantity,
        _                                     => 0m, // ignored moves
    };

    // Net sales value with the same set/sign convention as NetSalesQty. 
    private static decimal NetSalesValue(VoucherCategory category, decimal amount) => category switch
    {
        VoucherCategory.Sales                 => amount,
        VoucherCategory.PosInvoice            => amount,
        VoucherCategory.CreditNote            => -amount,
        _                                     => 0m,
    };

    /// <summary>
    /// Null or all-zero lines carry no target; this is the same test HasAnyAggregatedTargetValue
    /// applies to merged lines.
    /// </summary>
    internal static bool HasAnyTargetValue(MonthlyTargetItem? i)
    {
        return i != null
            && (i.TargetSalesQuantity > 0m || i.TargetProductionQuantity > 0m || i.ExpectedSalesValue > 0m);
    }

    private static bool HasAnyAggregatedTargetValue(AggItem? i)
    {
        return i != null
            && (i.TargetSalesQuantity > 0m || i.TargetProductionQuantity > 0m || i.ExpectedSalesValue > 0m);
    }

    /// <summary>
    /// Running totals of every target line sharing one merge key. Identity fields are init-only and
    /// copied from the first line seen.
    /// </summary>
    private sealed class AggItem
    {
        public Guid? StockItemId { get; init; }
        public Guid? StockItemGroupId { get; init; }
        public string ItemCategoryName { get; init; } = "";
        public decimal TargetSalesQuantity { get; set; }
        public decimal TargetProductionQuantity { get; set; }
        public decimal ExpectedSalesValue { get; set; }
        public decimal ExpectedGpAmount { get; set; }
        /// <summary>
        /// Last positive per-line selling price added; since months arrive in order, the latest
        /// month wins.
        /// </summary>
        private decimal _lastPrice;
        /// <summary>
        /// A sales value of 1200 over 100 units gives 12.00; with no quantity, the remembered price
        /// is used instead.
        /// </summary>
        public decimal AvgSellingPrice => TargetSalesQuantity > 0m
            ? Math.Round(ExpectedSalesValue / TargetSalesQuantity, 2, MidpointRounding.AwayFromZero)
            : _lastPrice;     // no quantity: last recorded price
        public HashSet<Guid> SourceIds { get; } = new();      // target line ids behind this group
        public void Add(MonthlyTargetItem i)
        {
            SourceIds.Add(i.Id);
            TargetSalesQuantity      += i.TargetSalesQuantity;
            TargetProductionQuantity += i.TargetProductionQuantity;
            ExpectedSalesValue       += i.ExpectedSalesValue;
            ExpectedGpAmount         += i.ExpectedGpAmount;
            if (i.AvgSellingPrice > 0m) _lastPrice = i.AvgSellingPrice;
        }
    }

    /// <summary>
    /// Period-wide target built by Build; the actual cost fields are always set there, falling back
    /// to expected figures.
    /// </summary>
    private sealed class AggTarget
    {
        public decimal ExpectedLabourCost { get; private set; }
        public decimal ExpectedElectricityCost { get; private set; }
        public decimal ExpectedOtherExpenses { get; private set; }
        public decimal ExpectedGroupExpenses { get; private set; }
        public decimal? ActualLabourCost { get; private set; }
        public decimal? ActualElectricityCost { get; private set; }
        public decimal? ActualOtherExpenses { get; private set; }
        public decimal? ActualGroupExpenses { get; private set; }
        public string? CustomOverheadsJson { get; private set; }
        public List<AggItem> Items { get; } = new();

        // Merges several target months into one: costs are summed (a month without an actual counts its
        // expected figure), custom overheads are summed per name and target lines are merged.
        public static AggTarget? Build(IReadOnlyList<MonthlyTarget> months)
        {
            // Returning null lets the caller tell "no targets" apart from targets that sum to
            // zero.
            if (months.Count == 0) return null;

            var agg = new AggTarget();
            // Names match case-insensitively, and the first spelling seen is kept: Rent 100 in one
            // month and rent 50 in another give Rent 150.
            var overheads = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            decimal actualLabour = 0m, actualElectricity = 0m, actualOther = 0m, actualGroup = 0m;
            var itemsByKey = new Dictionary<string, AggItem>();

            foreach (var month in months)
            {
                agg.ExpectedLabourCost      += month.ExpectedLabourCost;
                agg.ExpectedElectricityCost += month.ExpectedElectricityCost;
                agg.ExpectedOtherExpenses   += month.ExpectedOtherExpenses;
                agg.ExpectedGroupExpenses   += month.ExpectedGroupExpenses;

                // A month without an actual counts its expected cost: expected 500 with no actual,
                // plus an actual of 450 in another month, gives 950.
                actualLabour      += month.ActualLabourCost ?? month.ExpectedLabourCost;
                actualElectricity += month.ActualElectricityCost ?? month.ExpectedElectricityCost;
                actualOther       += month.ActualOtherExpenses ?? month.ExpectedOtherExpenses;
                actualGroup       += month.ActualGroupExpenses ?? month.ExpectedGroupExpenses;

                if (!string.IsNullOrWhiteSpace(month.CustomOverheadsJson))
                {
                    // A malformed overhead JSON drops only that month's overheads; the costs and
                    // lines of the month still merge.
                    try
                    {
                        var lines = JsonSerializer.Deserialize<Dictionary<string, decimal>>(month.CustomOverheadsJson);
                        if (lines != null)
                        {
                            foreach (var line in lines)
                                overheads[line.Key] = overheads.GetValueOrDefault(line.Key) + line.Value;
                        }
                    }
                    catch
                    {
                        // unreadable overheads are skipped
                    }
                }

                foreach (var item in month.Items)
                {
                    // One month keeps every line; several months merge by stock item, group or category name.
                    var key = months.Count == 1 ? item.Id.ToString()
                        : item.StockItemId.HasValue ? "I" + item.StockItemId
                        : item.StockItemGroupId.HasValue ? "G" + item.StockItemGroupId
                        : "N" + item.ItemCategoryName.Trim().ToLowerInvariant();
                    // Two months each targeting the same stock item share key "I"+id and become
                    // one row; name keys are trimmed and lower-cased, so " Bolts" and "bolts"
                    // merge.
                    if (!itemsByKey.TryGetValue(key, out var aggItem))
                    {
                        aggItem = new AggItem
                        {
                            ItemCategoryName = item.ItemCategoryName,
                            StockItemId = item.StockItemId,
                            StockItemGroupId = item.StockItemGroupId,
                        };
                        itemsByKey[key] = aggItem;
                        // Items keep first-seen order, which sets the order of the dashboard rows.
                        agg.Items.Add(aggItem);
                    }
                    aggItem.Add(item);
                }
            }

            // Actual totals are assigned once after the loop because their setters are private and
            // they accumulate in locals.
            agg.ActualLabourCost      = actualLabour;
            agg.ActualElectricityCost = actualElectricity;
            agg.ActualOtherExpenses   = actualOther;
            agg.ActualGroupExpenses   = actualGroup;
            // CustomOverheadsJson stays null when no month has a readable overhead, so the
            // handler's null check skips deserialisation.
            if (overheads.Count > 0)
                agg.CustomOverheadsJson = JsonSerializer.Serialize(overheads);
            return agg;
        }
    }
}
