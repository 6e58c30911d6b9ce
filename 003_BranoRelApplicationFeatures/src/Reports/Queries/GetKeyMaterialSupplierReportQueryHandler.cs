using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Key material supplier report backend handler.
/// </summary>
public class GetKeyMaterialSupplierReportQueryHandler
    : IRequestHandler<GetKeyMaterialSupplierReportQuery, KeyMaterialSupplierReportDto>
{
    private readonly IApplicationDbContext _db;

    public GetKeyMaterialSupplierReportQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Logic:
    /// 
    ///   1. Resolve which item-group counts as "key materials". Either the
    ///      user's explicit pick, or the company's configured KeyMaterial
    ///      group. If neither → empty result with ItemGroupResolved=false.
    ///   2. Expand 1 to include descendants (so children groups earn
    ///      inclusion automatically).
    ///   3. Load supplier attribution map (voucher → supplier).
    ///   4. Aggregate purchase lines in date range, restricted to the
    ///      key-material items, joined with attribution.
    ///   5. Per item, group by supplier, compute qty/amount/weighted-
    ///      average rate and monthly breakdown, count the months in which
    ///      each supplier had the lowest rate, and keep the top three
    ///      suppliers (most months won, then lowest weighted-average
    ///      rate, then highest quantity).
    /// </summary>
    public async Task<KeyMaterialSupplierReportDto> Handle(
        GetKeyMaterialSupplierReportQuery request,
        CancellationToken cancellationToken)
    {
        var today = BusinessClock.Today;
        // The current financial year is worked out from the latest confirmed purchase voucher
        // date, not from today. Today is used only when the company has no such voucher, so the
        // default period follows the newest purchase data.
        var currentFyStart = FinancialYearHelper.GetCurrentFinancialYearStart(
            await _db.Vouchers.AsNoTracking()
                .Where(v => v.CompanyId == request.CompanyId
                         && v.Status == Domain.Enums.VoucherStatus.Posted
                         && v.VoucherType != null
                         && v.VoucherType.Category == Domain.Enums.VoucherCategory.Purchase)
                .MaxAsync(v => (DateOnly?)v.VoucherDate, cancellationToken)
            ?? today);

        // ---- Period defaults: spec said "defaults to current FY".
        var fromDate = request.FromDate ?? currentFyStart;
        // Only missing dates are filled in. Dates supplied by the caller are passed on unchanged,
        // even if FromDate is later than ToDate.
        var toDate = request.ToDate ?? today;

        // ---- Step 1: pick which group counts as Key Material.
        var explicitGroupId = await ReportConfigurationResolver.ResolveItemGroupIdAsync(
            _db, request.CompanyId,
            "KeyMaterialSupplier",
            request.ItemGroupId,
            cancellationToken);

        // If no group could be resolved, the report returns empty with ItemGroupResolved=false.
        // This lets the page tell a missing configuration apart from an empty result.
        if (explicitGroupId is null)
        {
            return new KeyMaterialSupplierReportDto(
                FromDate: fromDate,
                ToDate: toDate,
                IsConfigured: false,
                ConfiguredGroupName: null,
                Items: Array.Empty<KeyMaterialItemDto>(),
                GrandTotalPurchaseValue: 0m,
                ConfiguredItemCount: 0,
                RawPurchaseLineCount: 0,
                SupplierLedgerCount: 0);
        }

        // Load every stock group — needed for both the configured-group
        // lookup and the descendant expansion.
        var stockGroups = await _db.StockItemGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        // This may be null. Every use of it below reads the name through ?. for that reason.
        var configuredGroup = stockGroups.FirstOrDefault(g => g.Id == explicitGroupId.Value);

        // Expand: configured group + descendants.
        var targetGroupIds = GroupHierarchyHelper.StockGroupAndDescendants(stockGroups, explicitGroupId.Value);

        // ---- Step 2: collect all stock items in those groups.
        var targetItems = await _db.StockItems.AsNoTracking()
            .Include(s => s.Unit)
            .Include(s => s.ItemGroup)
            .Where(s => s.CompanyId == request.CompanyId
                     && s.ItemGroupId!.HasValue
                     && targetGroupIds.Contains(s.ItemGroupId.Value))
            .ToListAsync(cancellationToken);

        // From this point on, early returns set ItemGroupResolved=true. The name can still be null
        // if the resolved id is not found among the company's groups.
        if (targetItems.Count == 0)
        {
            // Group resolved but no items in it (or its descendants) —
            // surface that distinction to the UI.
            return new KeyMaterialSupplierReportDto(
                FromDate: fromDate,
                ToDate: toDate,
                IsConfigured: true,
                ConfiguredGroupName: configuredGroup?.Name,
                Items: Array.Empty<KeyMaterialItemDto>(),
                GrandTotalPurchaseValue: 0m,
                ConfiguredItemCount: 0,
                RawPurchaseLineCount: 0,
                SupplierLedgerCount: 0);
        }

        // A HashSet gives fast membership checks when it is passed on to the attribution query.
        var itemIds = targetItems.Select(s => s.Id).ToHashSet();
        var itemInfo = targetItems.ToDictionary(s => s.Id);

        // ---- Step 3+4: pull purchase lines + apply supplier attribution.
        var (attributed, rawPurchaseLineCount) = await KeyMaterialSupplierAttribution
            .GetAttributedPurchaseLinesAsync(
                _db, request.CompanyId, itemIds, fromDate, toDate, cancellationToken);

        // TotalItemCount is filled in even though Items is empty, so the page can show that
        // materials exist but had no attributed purchases.
        if (attributed.Count == 0)
        {
            // Honest reason: items resolved, but no attributed purchase
            // activity in this period. rawPurchaseLineCount tells the page
            // whether the period itself was empty ("no purchases in range")
            // or purchases existed but no supplier could be attributed.
            return new KeyMaterialSupplierReportDto(
                FromDate: fromDate,
                ToDate: toDate,
                IsConfigured: true,
                ConfiguredGroupName: configuredGroup?.Name,
                Items: Array.Empty<KeyMaterialItemDto>(),
                GrandTotalPurchaseValue: 0m,
                ConfiguredItemCount: targetItems.Count,
                RawPurchaseLineCount: rawPurchaseLineCount,
                SupplierLedgerCount: 0);
        }

        // ---- Step 5: resolve supplier names in one batch.
        var distinctSupplierIds = attributed.Select(a => a.SupplierLedgerId).Distinct().ToList();
        var supplierNames = await KeyMaterialSupplierAttribution.ResolveSupplierNamesAsync(
            _db, request.CompanyId, distinctSupplierIds, cancellationToken);

        // ---- Step 6: aggregation per item → per supplier.
        var items = new List<KeyMaterialItemDto>();

        // Only items that have attributed lines appear in the report. Items in the group with no
        // purchases in the period are counted in TotalItemCount but are not listed.
        foreach (var itemGrp in attributed.GroupBy(x => x.StockItemId))
        {
            // Overall item totals (computed BEFORE per-supplier splits).
            var totalQty = itemGrp.Sum(x => x.Quantity);
            // These totals include lines from suppliers that are skipped later for non-positive
            // quantity, so the item total can exceed the sum of its listed suppliers.
            var totalAmt = itemGrp.Sum(x => x.Amount);

            // Per-supplier accumulation
            var supplierBuckets = new List<(Guid Id, decimal Qty, decimal Amt, decimal WeightedRate, List<(int Year, int Month, decimal Qty, decimal NetAmt)> Monthly)>();
            // Suppliers are grouped inside each item, so months won and rank are compared only
            // among suppliers of the same item.
            foreach (var supgrp in itemGrp.GroupBy(x => x.SupplierLedgerId))
            {
                var sQty = supgrp.Sum(x => x.Quantity);
                // Suppliers whose summed quantity is zero or negative are dropped here, before any
                // rate is worked out. This guards the division on the next line and keeps every
                // bucket's Monthly list non-empty, which the later s.Monthly[^1] relies on.
                if (sQty <= 0) continue;
                var sAmt = supgrp.Sum(x => x.Amount);
                // The weighted average is built from Rate × Quantity, not from Amount, so it can
                // differ from sAmt / sQty. For example, 10 units at 5 plus 30 units at 7 gives (50
                // + 210) / 40 = 6.5.
                var sRate = supgrp.Sum(x => x.Rate * x.Quantity) / sQty;

                // Monthly: list of (year, month, qty, amt).
                var monthly = supgrp
                    .GroupBy(x => new { x.VoucherDate.Year, x.VoucherDate.Month })
                    .Select(mg => (
                        Year: mg.Key.Year,
                        Month: mg.Key.Month,
                        Qty: mg.Sum(x => x.Quantity),
                        NetAmt: mg.Sum(x => x.Rate * x.Quantity)))
                    .OrderBy(m => m.Year).ThenBy(m => m.Month)
                    .ToList();

                supplierBuckets.Add((supgrp.Key, sQty, sAmt, sRate, monthly));
            }

            // Months won: for each supplier, in a given month, were they
            // the cheapest among the suppliers that month? Use raw
            // monthly rate (not aggregated). Tied suppliers all get
            // credit for the month.
            var monthsWonByLedger = new Dictionary<Guid, int>();

            // Collect all (year, month) cells that any supplier had data in.
            var allMonthly = supplierBuckets
                .SelectMany(s => s.Monthly.Select(m => (s.Id, m.Year, m.Month, m.Qty, m.NetAmt)))
                .ToList();

            // Only months in which at least one kept supplier bought something are considered.
            // Months with no purchases never count toward months won.
            var distinctMonths = allMonthly.Select(m => (m.Year, m.Month)).Distinct().ToList();
            foreach (var (year, month) in distinctMonths)
            {
                // All suppliers' rates for this month (zero-qty rows ignored)
                var rates = supplierBuckets
                    .Select(s => (
                        Id: s.Id,
                        m: s.Monthly.FirstOrDefault(m => m.Year == year && m.Month == month)))
                    .Where(x => x.m.Qty > 0)
                    .Select(x => (x.Id, Rate: x.m.NetAmt / x.m.Qty))
                    .ToList();
                // A month can still end up with no rates when each supplier's quantity in it nets
                // to zero or less. Such a month is skipped so that Min does not throw on an empty
                // sequence.
                if (rates.Count == 0) continue;

                var minRate = rates.Min(x => x.Rate);
                foreach (var r in rates)
                {
                    // Using <= against the minimum gives the month to every supplier tied on the
                    // lowest rate. Two suppliers both at 4.00 in March each gain one month won.
                    if (r.Rate <= minRate)
                        monthsWonByLedger[r.Id] = monthsWonByLedger.GetValueOrDefault(r.Id) + 1;
                }
            }

            // Build supplier options.
            var supplierOptions = new List<KeyMaterialSupplierOptionDto>();
            // Rank starts at 1 and follows the order below, so it is never more than 3.
            var rank = 0;

            // Most months won first, then lowest weighted-avg rate, then
            // highest quantity; only the top three suppliers are kept.
            var orderedSuppliers = supplierBuckets
                .Select(s =>
                {
                    // A supplier that never had the lowest rate has no dictionary entry, so its
                    // count defaults to zero.
                    var monthsWon = monthsWonByLedger.GetValueOrDefault(s.Id);
                    return (s, monthsWon);
                })
                .OrderByDescending(x => x.monthsWon)
                .ThenBy(x => x.s.WeightedRate)
                .ThenByDescending(x => x.s.Qty)
                .Take(3)
                .ToList();

            // Per-supplier values are rounded to two decimals away from zero only here, for
            // output. All ranking above uses the unrounded values.
            foreach (var (s, monthsWon) in orderedSuppliers)
            {
                rank++;
                // A month whose quantity is zero or less shows a rate of 0m. That value then
                // affects MinRate for this supplier.
                var monthlyRates = s.Monthly
                    .Select(m => m.Qty > 0 ? m.NetAmt / m.Qty : 0m)
                    .ToList();
                // Taking the last element is safe because Monthly is sorted by year then month,
                // and every bucket has at least one month with a positive total quantity.
                var latest = s.Monthly[^1];
                var latestRate = latest.Qty > 0 ? latest.NetAmt / latest.Qty : 0m;
                // The label always uses the first day of the month. Only month and year are shown,
                // in the current culture's format.
                var latestLabel = new DateOnly(latest.Year, latest.Month, 1).ToString("MMM yyyy");

                supplierOptions.Add(new KeyMaterialSupplierOptionDto(
                    LedgerId: s.Id,
                    SupplierName: supplierNames.TryGetValue(s.Id, out var nm) ? nm : "(unknown supplier)",
                    Rank: rank,
                    TotalQty: Math.Round(s.Qty, 2, MidpointRounding.AwayFromZero),
                    TotalValue: Math.Round(s.Amt, 2, MidpointRounding.AwayFromZero),
                    AvgRate: Math.Round(s.WeightedRate, 2, MidpointRounding.AwayFromZero),
                    LatestMonthRate: Math.Round(latestRate, 2, MidpointRounding.AwayFromZero),
                    LatestMonthLabel: latestLabel,
                    MinMonthlyRate: Math.Round(monthlyRates.Count > 0 ? monthlyRates.Min() : 0m, 2, MidpointRounding.AwayFromZero),
                    MaxMonthlyRate: Math.Round(monthlyRates.Count > 0 ? monthlyRates.Max() : 0m, 2, MidpointRounding.AwayFromZero),
                    MonthsSupplied: s.Monthly.Count,
                    MonthsWon: monthsWon));
            }

            // A missing lookup falls back to placeholder text instead of failing. The null checks
            // below depend on stockItem possibly being null.
            itemInfo.TryGetValue(itemGrp.Key, out var stockItem);

            items.Add(new KeyMaterialItemDto(
                StockItemId: itemGrp.Key,
                ItemName: stockItem?.Name ?? "(unknown item)",
                Unit: stockItem?.Unit?.Symbol,
                ItemGroupName: stockItem?.ItemGroup?.Name,
                TotalQty: Math.Round(totalQty, 2, MidpointRounding.AwayFromZero),
                TotalPurchaseValue: Math.Round(totalAmt, 2, MidpointRounding.AwayFromZero),
                SupplierCount: supplierBuckets.Count,
                TopSuppliers: supplierOptions));
        }

        // Highest-spend items first.
        var itemsSorted = items.OrderByDescending(i => i.TotalPurchaseValue).ToList();

        // The grand total adds up item values that have already been rounded. TotalSuppliersFound
        // counts the names that were resolved, not every supplier id seen.
        return new KeyMaterialSupplierReportDto(
            FromDate: fromDate,
            ToDate: toDate,
            IsConfigured: true,
            ConfiguredGroupName: configuredGroup?.Name,
            Items: itemsSorted,
            GrandTotalPurchaseValue: itemsSorted.Sum(i => i.TotalPurchaseValue),
            ConfiguredItemCount: targetItems.Count,
            RawPurchaseLineCount: rawPurchaseLineCount,
            SupplierLedgerCount: supplierNames.Count);
    }
}
