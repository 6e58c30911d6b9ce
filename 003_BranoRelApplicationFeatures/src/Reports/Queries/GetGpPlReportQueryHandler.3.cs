using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Gross Profit / Profit &amp; Loss (GST) — Revenue + Cost of Goods Sold sections.
/// Per-period columns. Sales and purchase ledgers are found by walking the account-group ancestry;
/// opening stock prefers LedgerStockValueEntry before the report period.
/// </summary>
public class GetGpPlReportQueryHandler : IRequestHandler<GetGpPlReportQuery, GpPlReportDto>
{
    public Task<GpPlReportDto> Handle(GetGpPlReportQuery request, CancellationToken cancellationToken)
    {
        // 1. Resolve report-level data sources.
        var reportFromDate = request.EffectiveFromDate;
        // Vouchers dated on or before this day are treated as warm-up and skipped by the
        // item-value sales allocation.
        var calcFromDate = reportFromDate.AddDays(-1);
        var reportToDate = request.EffectiveToDate;

        // Throws if two account groups share an id.
        var groupLookup = request.AccountGroups.ToDictionary(g => g.Id);

        var otherIncomeLedgerSet = new HashSet<Guid>(request.OtherIncomeLedgerIds ?? Array.Empty<Guid>());
        var tradingRevenueLedgers = request.Ledgers
            .Where(l => groupLookup.TryGetValue(l.AccountGroupId, out var g)
                        && g.Nature == GroupNature.Revenue
                        && g.AffectsGrossProfit
                        && !otherIncomeLedgerSet.Contains(l.Id))
            .ToList();

        // 2. Closing-stock basis.
        var stockBasis = StockBasis.From(request.DataSources, hasVoucherInventoryLines: request.VoucherInventoryLines.Count > 0);

        // 3. Period columns.
        var periods = StockValueHelper.BuildPeriods(reportFromDate, reportToDate, request.Period);

        // Opening stock: latest LedgerStockValueEntry per ledger before the report period.
        var openingStockValue = request.LedgerStockValues
            .Where(e => e.AsOfDate < reportFromDate)
            .GroupBy(e => e.LedgerId)
            .Select(g => g.OrderByDescending(e => e.AsOfDate).First())
            .Sum(e => e.Value);

        // Closing-stock item source: only stock items assigned to configured ItemGroups.
        var configuredItemGroupIds = (request.DataSources.ClosingStockItemGroupIds ?? Array.Empty<Guid>()).ToList();
        List<StockItem> effectiveStockItems;
        {
            var expandedIncludedGroups = request.StockItemGroups
                .Where(g => configuredItemGroupIds.Contains(g.Id))
                .Select(g => g.Id)
                .ToHashSet();
            var expandedExcludedGroups = (request.DataSources.ExcludedSalesItemGroupIds ?? Array.Empty<Guid>()).ToHashSet();
            // When no configured item group is found, all stock items are used except those in
            // excluded groups. Items without a group are kept only in that case.
            effectiveStockItems = expandedIncludedGroups.Count > 0
                ? request.StockItems
                    .Where(s => s.ItemGroupId.HasValue
                                && expandedIncludedGroups.Contains(s.ItemGroupId.Value)
                                && !expandedExcludedGroups.Contains(s.ItemGroupId.Value))
                    .ToList()
                : request.StockItems
                    .Where(s => !s.ItemGroupId.HasValue || !expandedExcludedGroups.Contains(s.ItemGroupId.Value))
                    .ToList();
        }

        // 4. Catalog.
        var catalog = GpPlReportCatalog.SectionRows;

        // 5. Net buckets (per row key × per period key).
        var rowValues = new Dictionary<string, Dictionary<string, decimal>>(StringComparer.Ordinal);
        // Every catalog row starts at zero for every period, so rows that are never assigned still
        // render.
        foreach (var item in catalog)
            rowValues[item.Key] = periods.ToDictionary(p => p.Key, _ => 0m);

        var accountGroupById = request.AccountGroups.ToDictionary(g => g.Id);

        bool AncestryContainsNeedle(Guid groupId, string needle, GroupNature nature)
        {
            var current = groupId;
            // The 64-hop cap ends the walk even if the parent chain loops back on itself. The walk
            // also stops at a group id missing from the lookup, in which case that branch never
            // matches.
            for (var hop = 0; hop < 64 && accountGroupById.TryGetValue(current, out var g); hop++)
            {
                if (g.Nature == nature && g.Name.Contains(needle, StringComparison.OrdinalIgnoreCase))
                    return true;
                // A null or Guid.Empty parent both mark a root group.
                if (!g.ParentGroupId.HasValue || g.ParentGroupId == Guid.Empty) break;
                current = g.ParentGroupId.Value;
            }
            return false;
        }

        // Sales ledgers are revenue ledgers that affect gross profit, are not marked as other
        // income, and have a Revenue ancestor whose name contains "sales".
        var tradingSalesLedgerIds = tradingRevenueLedgers
            .Where(l => AncestryContainsNeedle(l.AccountGroupId, "sales", GroupNature.Revenue))
            .Select(l => l.Id)
            .ToHashSet();

        // Purchase ledgers are any ledgers with an Expense ancestor whose name contains
        // "purchase". The gross-profit flag is not checked here.
        var tradingPurchaseLedgerIds = request.Ledgers
            .Where(l => AncestryContainsNeedle(l.AccountGroupId, "purchase", GroupNature.Expense))
            .Select(l => l.Id)
            .ToHashSet();

        var salesWithoutLedger = 0m;
        var salesByLedger = new Dictionary<Guid, decimal>(tradingSalesLedgerIds.Count);
        // Debit-positive signed opening balance per ledger. ToDictionary throws on a duplicate
        // ledger id.
        var openingSigned = request.Ledgers.ToDictionary(
            l => l.Id,
            l => l.BalanceType == BalanceType.Debit ? l.OpeningBalance : -l.OpeningBalance);

        // Only item lines on these stock items count as sales item value.
        var salesAllowedStockItemIds = effectiveStockItems.Select(s => s.Id).ToHashSet();

        void AccumulateTradingSaleCreditLines(
            IEnumerable<(Guid LedgerId, BalanceType Side, decimal Amount)> voucherLines,
            BalanceType wantedSide,
            decimal amount,
            bool isWarmUp)
        {
            // Warm-up vouchers and zero item values add nothing to either bucket.
            if (isWarmUp || amount == 0m)
                return;

            var wtdLines = voucherLines
                .Where(l => tradingSalesLedgerIds.Contains(l.LedgerId)
                            && l.Side == wantedSide
                            && l.Amount > 0m)
                .ToList();
            var wtdTotal = wtdLines.Sum(l => l.Amount);
            if (wtdTotal <= 0m)
            {
                // When a voucher has no positive credit on any trading sales ledger, its item
                // value still counts toward sales, in an unattributed bucket.
                salesWithoutLedger += amount;
                return;
            }

            foreach (var byLed in wtdLines.GroupBy(l => l.LedgerId))
            {
                // Splits the item value across sales ledgers in proportion to their credit
                // amounts. For example, an item value of 1000 against credit lines of 600 and 400
                // gives 600 and 400. Parts are not rounded here.
                var part = amount * byLed.Sum(x => x.Amount) / wtdTotal;
                salesByLedger[byLed.Key] = (salesByLedger.TryGetValue(byLed.Key, out var extLed) ? extLed : 0m) + part;
            }
        }

        var headLedgerMap = request.HeadLedgerMap;

        var vouchers = request.VoucherLedgerLines
            .Select(v => new
            {
                v.VoucherId,
                v.VoucherDate,
                v.Category,
                v.VoucherNumber,
                v.Narration,
                Lines = v.Lines.Select(l => new { l.LedgerId, l.Side, l.Amount }).ToList(),
                ItemLines = (v.ItemLines ?? Enumerable.Empty<GpVoucherInventoryLine>())
                    .Select(il => new { il.StockItemId, il.Quantity, il.ItemAmount })
                    .ToList()
            })
            .ToList();

        var salesNetByLedger = new Dictionary<Guid, Dictionary<string, decimal>>();

        for (var i = 0; i < periods.Count; i++)
        {
            // Cancellation is checked once per period column.
            cancellationToken.ThrowIfCancellationRequested();

            var period = periods[i];
            // Ledger opening balances are added only to the first period, so summing the periods
            // counts them once.
            var applyOpening = i == 0;

            var periodVouchers = vouchers
                .Where(v => v.VoucherDate >= period.FromDate && v.VoucherDate <= period.ToDate)
                .ToList();
            var periodLines = periodVouchers.SelectMany(v => v.Lines).ToList();

            // Opening balances are stored debit-positive. Asking for the credit side flips the
            // sign, so a credit opening of 500 yields +500.
            decimal PeriodOpeningSigned(IEnumerable<Guid> ids, BalanceType positiveSide) =>
                applyOpening ? ids.Sum(id => openingSigned.TryGetValue(id, out var v) ? (positiveSide == BalanceType.Debit ? v : -v) : 0m) : 0m;

            decimal PeriodLedgerNetForHead(string headKey, BalanceType positiveSide)
            {
                // A missing head, or a head with no ledgers, contributes zero.
                if (!headLedgerMap.TryGetValue(headKey, out var ledgerSet) || ledgerSet.Count == 0) return 0m;
                return periodLines
                    .Where(l => ledgerSet.Contains(l.LedgerId))
                    .Sum(l => l.Side == positiveSide ? l.Amount : -l.Amount)
                    + PeriodOpeningSigned(ledgerSet, positiveSide);
            }

            // Trading-detail ledgers use buyer-side DEBIT only.
            decimal PeriodDebitForHead(string headKey)
            {
                // Opening balances are not included here.
                if (!headLedgerMap.TryGetValue(headKey, out var ledgerSet) || ledgerSet.Count == 0) return 0m;
                return periodLines
                    .Where(l => ledgerSet.Contains(l.LedgerId) && l.Side == BalanceType.Debit)
                    .Sum(l => l.Amount);
            }

            // Debit-positive, including opening balances in the first period.
            decimal LedgerScopeSum(HashSet<Guid> ids) =>
                periodLines
                    .Where(l => ids.Contains(l.LedgerId))
                    .Sum(l => l.Side == BalanceType.Debit ? l.Amount : -l.Amount)
                + PeriodOpeningSigned(ids, BalanceType.Debit);

            // Excludes opening balances, unlike LedgerScopeSum.
            Func<HashSet<Guid>, BalanceType, decimal> sumSide = (set, positive) =>
                periodLines
                    .Where(l => set.Contains(l.LedgerId))
                    .Sum(l => l.Side == positive ? l.Amount : -l.Amount);

            // Sales: vouchers with item lines on allowed stock items or lines on trading sales ledgers.
            var periodSaleVouchers = periodVouchers
                .Where(v => v.ItemLines.Any(il => salesAllowedStockItemIds.Contains(il.StockItemId))
                            || v.Lines.Any(l => tradingSalesLedgerIds.Contains(l.LedgerId)))
                .ToList();
            // Only sales ledgers that appear on this period's sale vouchers get a per-ledger net,
            // so opening balances of ledgers with no movement are left out.
            var booksSalesIds = periodSaleVouchers
                .SelectMany(v => v.Lines.Where(l => tradingSalesLedgerIds.Contains(l.LedgerId)))
                .Select(l => l.LedgerId)
                .ToHashSet();

            // These two accumulators are shared with AccumulateTradingSaleCreditLines and must be
            // reset before each period.
            salesByLedger.Clear();
            salesWithoutLedger = 0m;
            foreach (var v in periodSaleVouchers)
            {
                var itemValue = v.ItemLines
                    .Where(il => salesAllowedStockItemIds.Contains(il.StockItemId))
                    .Sum(il => il.ItemAmount);
                AccumulateTradingSaleCreditLines(
                    v.Lines.Select(l => (l.LedgerId, l.Side, l.Amount)),
                    BalanceType.Credit,
                    itemValue,
                    isWarmUp: v.VoucherDate <= calcFromDate);
            }

            // Nets are credit-positive. Returns reduce them.
            var netByLedger = periodLines
                .Where(l => booksSalesIds.Contains(l.LedgerId))
                .GroupBy(l => l.LedgerId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Sum(l => l.Side == BalanceType.Credit ? l.Amount : -l.Amount) + PeriodOpeningSigned(new[] { g.Key }, BalanceType.Credit));

            foreach (var (ledgerId, net) in netByLedger)
            {
                // A ledger first seen in a later period gets zeros for every earlier period.
                if (!salesNetByLedger.TryGetValue(ledgerId, out var byPeriod))
                {
                    byPeriod = periods.ToDictionary(p => p.Key, _ => 0m);
                    salesNetByLedger[ledgerId] = byPeriod;
                }
                byPeriod[period.Key] = net;
            }

            // The item basis reports the allocated item value, which excludes tax and other
            // non-item lines. Otherwise sales are the credit-positive net of the sales ledgers.
            var periodSales = stockBasis.UseItems
                ? salesByLedger.Values.Sum() + salesWithoutLedger
                : netByLedger.Values.Sum();

            // Purchases: item value first, then trading purchase lines, then debit lines.
            var periodPurchaseVouchers = periodVouchers
                .Where(v => v.Lines.Any(l => tradingPurchaseLedgerIds.Contains(l.LedgerId)))
                .ToList();
            // Each purchase voucher contributes one amount. Its item value is used when that is
            // positive. Otherwise its trading purchase lines count on either side, and only if
            // that is not positive does the voucher's total debit count.
            var periodPurchaseGross = periodPurchaseVouchers.Sum(pv =>
            {
                var itemSum = pv.ItemLines.Sum(il => il.ItemAmount);
                if (itemSum > 0m)
                    return itemSum;

                var tradingDrAmount = pv.Lines.Where(l => tradingPurchaseLedgerIds.Contains(l.LedgerId)).Sum(l => l.Amount);
                if (!(tradingDrAmount > 0m))
                    return pv.Lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount);
                return tradingDrAmount;
            });
            var periodPurchaseNet = sumSide(tradingPurchaseLedgerIds, BalanceType.Debit);
            // Falls back from voucher gross to the purchase ledgers' debit-positive net, then to
            // debits on the trading-balance head. Zero or negative results move on to the next
            // source.
            var periodPurchase = periodPurchaseGross > 0m
                ? periodPurchaseGross
                : periodPurchaseNet > 0m
                    ? periodPurchaseNet
                    : PeriodDebitForHead(GpPlSchemaCatalog.GstHeadKeys.TradingBalance);

            // Direct expenses.
            var periodDirectExpenses = headLedgerMap.TryGetValue(GpPlSchemaCatalog.GstHeadKeys.DirectExpenses, out var directExpenseIds)
                ? LedgerScopeSum(directExpenseIds)
                : 0m;

            // Opening stock.
            decimal periodOpeningStock;
            if (applyOpening)
                periodOpeningStock = openingStockValue;
            else
            {
                var prevPeriod = periods[i - 1];
                // If valuations are dated after the previous period's start and up to this
                // period's start, opening stock is re-read as the latest value per ledger.
                // Otherwise it carries over the previous period's closing stock, which has already
                // been written because periods run in order.
                var hasMovedEntries = request.LedgerStockValues
                    .Any(e => e.AsOfDate > prevPeriod.FromDate && e.AsOfDate <= period.FromDate);
                periodOpeningStock = hasMovedEntries
                    ? request.LedgerStockValues
                        .Where(e => e.AsOfDate <= period.FromDate)
                        .GroupBy(e => e.LedgerId)
                        .Select(g => g.OrderByDescending(e => e.AsOfDate).First())
                        .Sum(e => e.Value)
                    : rowValues[GpPlReportCatalog.Keys.ClosingStockGross][prevPeriod.Key];
            }

            // Closing stock: ledger stock value entries, else the closing-stock head.
            var closingEntries = request.LedgerStockValues
                .Where(e => stockBasis.UseLedger
                            && (period.FromDate < period.ToDate
                                ? e.AsOfDate > period.FromDate && e.AsOfDate <= period.ToDate
                                : e.AsOfDate == period.ToDate))
                .GroupBy(e => e.LedgerId)
                .Select(g => g.OrderByDescending(e => e.AsOfDate).First())
                .ToList();
            // With no valuation in the window, closing stock is the debit-positive net of the
            // closing-stock head, including opening balances in the first period.
            var periodClosingStock = closingEntries.Count > 0
                ? closingEntries.Sum(e => e.Value)
                : PeriodLedgerNetForHead(GpPlSchemaCatalog.GstHeadKeys.ClosingStock, BalanceType.Debit);

            // Rows are overwritten per period. The opening-stock carry-over reads the closing
            // value written on the previous iteration.
            rowValues[GpPlReportCatalog.Keys.OpeningStock][period.Key] = periodOpeningStock;
            rowValues[GpPlReportCatalog.Keys.SalesGstNet][period.Key] = periodSales;
            rowValues[GpPlReportCatalog.Keys.PurchaseGstGross][period.Key] = periodPurchase;
            rowValues[GpPlReportCatalog.Keys.DirectExpenses][period.Key] = periodDirectExpenses;
            rowValues[GpPlReportCatalog.Keys.ClosingStockGross][period.Key] = periodClosingStock;
        }

        // Sums every period column, stock rows included.
        decimal RowTotal(string key) => periods.Sum(p => rowValues[key][p.Key]);

        var rows = new List<GpPlSubRowDto>();
        foreach (var item in catalog)
        {
            var values = periods.ToDictionary(p => p.Key, p => rowValues[item.Key][p.Key]);
            rows.Add(new GpPlSubRowDto(item.Key, item.Label, 0, item.SectionKey, null, values, RowTotal(item.Key)));
        }

        var ledgerById = request.Ledgers.ToDictionary(l => l.Id);
        var salesLedgerRows = new List<(Guid, Guid?)>();
        foreach (var ledgerId in salesNetByLedger.Keys)
            salesLedgerRows.Add((ledgerId, ledgerById[ledgerId].AccountGroupId));

        var salesSubRows = BuildLedgerSubRows(periods, salesNetByLedger, ledgerById, salesLedgerRows);

        return Task.FromResult(new GpPlReportDto(periods, rows, salesSubRows));
    }

    private static List<(Guid? GroupId, List<GpPlSubRowDto> Rows, Dictionary<string, decimal> Totals)> BuildLedgerSubRows(
        List<GpPlPeriodColumnDto> periods,
        Dictionary<Guid, Dictionary<string, decimal>> netByLedger,
        Dictionary<Guid, Ledger> ledgerById,
        List<(Guid, Guid?)> ledgers)
    {
        Dictionary<string, decimal> SumPeriodValues(IEnumerable<Dictionary<string, decimal>> sources)
        {
            var totals = periods.ToDictionary(p => p.Key, _ => 0m);
            foreach (var source in sources)
            {
                foreach (var p in periods)
                {
                    if (source.TryGetValue(p.Key, out var value))
                        totals[p.Key] += value;
                }
            }
            // Totals are rounded to 2 places with midpoints away from zero, for example 2.345
            // becomes 2.35. Unrounded values are summed first.
            return totals.ToDictionary(kv => kv.Key, kv => Math.Round(kv.Value, 2, MidpointRounding.AwayFromZero));
        }

        GpPlSubRowDto LedgerRow(Guid ledgerId, int level)
        {
            var values = SumPeriodValues(new[] { netByLedger[ledgerId] });
            // The "l:" prefix keeps ledger row keys apart from catalog keys. The row total adds
            // the already rounded period values.
            return new GpPlSubRowDto("l:" + ledgerId, ledgerById[ledgerId].Name, level, "Ledger", ledgerId, values, values.Values.Sum());
        }

        var result = new List<(Guid? GroupId, List<GpPlSubRowDto> Rows, Dictionary<string, decimal> Totals)>();
        // Ledger sub-rows are grouped by their account group, in first-seen order.
        foreach (var group in ledgers.GroupBy(p => p.Item2))
        {
            var groupRows = group.Select(p => LedgerRow(p.Item1, 2)).ToList();
            var groupTotals = SumPeriodValues(group.Select(p => netByLedger[p.Item1]));
            result.Add((group.Key, groupRows, groupTotals));
        }
        return result;
    }
}
