/*
 * Builds the GP PL report for one company. It resolves the date range and financial-year name,
 * loads accounts, the head mapping, stock data and posted vouchers, computes every catalog row for
 * each period window, then assembles the rows with a total column and a sales cross-check. Stage 1
 * walks the calculation windows in date order, with hidden "~" windows first when the ledger stock
 * basis needs an earlier anchor, so each window's closing stock can seed the next window's
 * opening. Ledger opening balances are added only in a window that starts a financial year. Stage
 * 2 keeps only the visible periods, derives each row's total and attaches per-ledger breakdowns.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Reports;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.Reports.Queries;

public partial class GetGpPlReportQueryHandler : IRequestHandler<GetGpPlReportQuery, GpPlReportDto>
{
    /// <summary>
    /// Every database read is awaited in sequence on the injected context, passing the same
    /// cancellation token. Most later steps read dictionaries built earlier in this method, so the
    /// order of the loading steps matters.
    /// </summary>
    public async Task<GpPlReportDto> Handle(GetGpPlReportQuery request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("GetGpPlReportQuery for company {CompanyId}", request.CompanyId);

        // Without a requested start date, the reference date comes from the ledger calculator for
        // today's business date. The financial year of that reference then names the report and
        // supplies the default range.
        var fromRef = request.FromDate
            ?? await LedgerBalanceCalculator.GetFinancialYearReferenceDateAsync(_db, request.CompanyId, BusinessClock.Today, cancellationToken);
        var yearStart0 = FinancialYearHelper.GetCurrentFinancialYearStart(fromRef);
        // One day before the next year start is the last day of the financial year. A year
        // starting in year Y ends in Y+1, so the report name becomes "Y-(Y+1)".
        var fyEnd0 = yearStart0.AddYears(1).AddDays(-1);
        var reportFromDate = request.FromDate ?? yearStart0;
        var reportToDate = request.ToDate ?? fyEnd0;
        // An end date before the start collapses the range to a single day, so BuildPeriods always
        // receives an ordered range.
        if (reportToDate < reportFromDate) reportToDate = reportFromDate;
        var reportName = $"{yearStart0.Year}-{fyEnd0.Year}";

        var periods = BuildPeriods(reportFromDate, reportToDate);

        // Master data for the whole report range.
        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId).ToListAsync(cancellationToken);
        var ledgers = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId).ToListAsync(cancellationToken);
        var headConfigs = await _db.GpPlHeadConfigurations.AsNoTracking()
            .Where(c => c.CompanyId == request.CompanyId).ToDictionaryAsync(c => c.HeadKey, cancellationToken);

        var mapping = GpPlHeadMapper.Resolve(groups, ledgers, headConfigs);
        var headLedgerMap = mapping.Ledgers;

        // Ledger opening balances as signed values (debit positive).
        var openingSigned = ledgers.Where(l => l.OpeningBalance != 0)
            .ToDictionary(l => l.Id, l => l.OpeningBalanceType == BalanceType.Debit ? l.OpeningBalance : -l.OpeningBalance);

        var otherIncomeLedgerSet = headLedgerMap.TryGetValue("OtherIncome", out var otherIncomeIds)
            ? otherIncomeIds : new HashSet<Guid>();
        var groupLookup = groups.ToDictionary(g => g.Id);

        // When non-empty, this set serves as the sales-ledger set for books sales and for
        // applyChange's per-ledger split. When it is empty, both fall back to the trading turnover
        // ledgers.
        var allLedgerIds = ledgers.Where(l => mapping.IsLedger(l)).Select(l => l.Id).ToHashSet();

        // Stock-in-Hand basis: ledger-linked (accounting) when opted in or
        // auto-detected, otherwise the valuation engine.
        var stockBasis = await StockBasisResolver.ResolveAsync(_db, request.CompanyId, cancellationToken);
        // An explicit request value overrides the resolved choice and marks it as not
        // auto-detected. The stock ledger ids found by the resolver are kept either way.
        if (request.UseStockLedger.HasValue)
        {
            stockBasis = stockBasis with { UseLedger = request.UseStockLedger.Value, IsAuto = false };
        }

        // Per-ledger stock value snapshots of the Stock-in-Hand ledgers.
        var allStockValueEntries = await _db.LedgerStockValueEntries.AsNoTracking()
            .Where(e => e.CompanyId == request.CompanyId
                && stockBasis.StockLedgerIds.Contains(e.LedgerId))
            .OrderBy(e => e.AsOfDate).ToListAsync(cancellationToken);

        // On the ledger basis the calculation starts at the financial-year start (or
        // at an earlier snapshot month) so the stock chain is anchored; the months
        // before the report start are computed as hidden "~" windows.
        var calcFromDate = reportFromDate;
        var extendWindows = new List<GpPlPeriodColumnDto>();
        if (stockBasis.UseLedger)
        {
            // The anchor begins at the financial-year start of the report start date. It moves
            // earlier to the first day of the month of the latest snapshot before the report
            // start, but only when that month is earlier still.
            var extendFrom = FinancialYearHelper.GetCurrentFinancialYearStart(reportFromDate);
            var lastSnapshotBefore = allStockValueEntries
                .Where(e => e.AsOfDate < reportFromDate)
                .Select(e => (DateOnly?)e.AsOfDate).Max();
            if (lastSnapshotBefore.HasValue)
            {
                var snapshotFirstMonth = new DateOnly(lastSnapshotBefore.Value.Year, lastSnapshotBefore.Value.Month, 1);
                if (snapshotFirstMonth < extendFrom)
                    extendFrom = snapshotFirstMonth;
            }
            // Hidden windows exist only when the anchor precedes the report start. They cover the
            // anchor up to the day before the report start, and the "~" prefix keeps their keys
            // apart from the visible keys. For example, a report starting in the fourth month of
            // the year gets three hidden months.
            if (extendFrom < reportFromDate)
            {
                calcFromDate = extendFrom;
                extendWindows = BuildPeriods(calcFromDate, reportFromDate.AddDays(-1))
                    .Select(w => w with { Key = "~" + w.Key }).ToList();
            }
        }
        // Hidden windows come first because the opening-stock logic reads the previous window (pi
        // - 1) and the running closing value. Reordering this list would break the stock chain.
        var calcPeriods = extendWindows.Concat(periods).ToList();

        // True opening = Stock-in-Hand ledger stock at the calculation start.
        decimal trueOpening = 0;
        if (stockBasis.UseLedger)
        {
            // Only the first element of the returned tuple is used. It is the ledger stock at the
            // calculation start, which may lie before the report start when hidden windows were
            // added.
            trueOpening = (await StockBasisResolver.GetLedgerStockAsync(_db, request.CompanyId, stockBasis,
                calcFromDate, reportToDate, cancellationToken)).Item1;
        }

        // Valuation-basis stock (when Stock-in-Hand isn't a maintained ledger):
        // stock value before each period start and before the day after each period end.
        Dictionary<DateOnly, decimal>? valuationStockByMonthStart = null;
        if (!stockBasis.UseLedger)
        {
            // Keys are each period's start and the day after each period's end, which are exactly
            // the two lookups made later for opening and closing stock. Hidden windows occur only
            // on the ledger basis, so on this basis calcPeriods equals periods and every lookup
            // key exists.
            valuationStockByMonthStart = await StockValuationCalculator.GetStockValueBeforeDatesAsync(_db, request.CompanyId,
                periods.SelectMany(p => new[] { p.FromDate, p.ToDate.AddDays(1) }).ToList(), cancellationToken);
        }

        // Per-sale stock valuation (average-cost) context.
        var itemsById = (await _db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == request.CompanyId)
            .ToDictionaryAsync(s => s.Id, cancellationToken));
        var allGroups = await _db.StockItemGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId).ToListAsync(cancellationToken);
        // The cost context spans the whole calculation range, hidden windows included.
        // RateFor(item, date) later gives a per-unit rate that is multiplied by the line quantity
        // to cost each sold or returned line.
        var materialCost = await BranoRel.Application.Features.AddOns.Targets.MaterialCostResolver.LoadAsync(_db,
            request.CompanyId, calcFromDate, reportToDate,
            itemsById.Values.ToList(),
            allGroups, cancellationToken);

        // Resolve the Total Sales configuration once (used for the scope tag).
        var totalSalesConfig = headConfigs.TryGetValue("TotalSales", out var tsConfig) ? tsConfig : null;
        // Both lists start from the Total Sales head configuration. A missing configuration passes
        // null JSON to DeserializeGuids.
        var configuredItemGroupIds = DeserializeGuids(totalSalesConfig?.ItemGroupIdsJson);
        var excludedItemGroupIds = DeserializeGuids(totalSalesConfig?.ExcludedItemGroupIdsJson);
        // An item group passed with the request is added to the configured selection.
        if (request.ItemGroupId.HasValue && request.ItemGroupId.Value != Guid.Empty
            && !configuredItemGroupIds.Contains(request.ItemGroupId.Value))
            configuredItemGroupIds.Add(request.ItemGroupId.Value);
        // The selection comes from the head configuration alone; the scope label
        // then points to where it is set.
        bool salesHeadWouldBeUseless = request.ItemGroupId == null
            && (configuredItemGroupIds.Count > 0 || excludedItemGroupIds.Count > 0);

        // Allowed stock items for sales; null means every item is allowed.
        HashSet<Guid>? salesAllowedStockItemIds = null;
        string? salesScope = null;

        // With no included or excluded groups, salesAllowedStockItemIds stays null. Every sale
        // path below then runs unfiltered, and books sales take over Total Sales.
        if (configuredItemGroupIds.Count > 0 || excludedItemGroupIds.Count > 0)
        {
            // Inclusion and exclusion both expand to descendant groups.
            var expandedIncludedGroups = new HashSet<Guid>();
            foreach (var gid in configuredItemGroupIds)
            {
                foreach (var gg in GroupHierarchyHelper.StockGroupAndDescendants(allGroups, gid))
                {
                    expandedIncludedGroups.Add(gg);
                }
            }
            var expandedExcludedGroups = new HashSet<Guid>();
            foreach (var eid in excludedItemGroupIds)
            {
                foreach (var gg in GroupHierarchyHelper.StockGroupAndDescendants(allGroups, eid))
                {
                    expandedExcludedGroups.Add(gg);
                }
            }

            // With inclusions, an item is allowed only when it has a group that is in the expanded
            // inclusion set and not in the expanded exclusion set, so items without a group are
            // dropped. If the inclusions expand to nothing, the exclusion-only branch below
            // applies instead.
            if (expandedIncludedGroups.Count > 0)
            {
                salesAllowedStockItemIds = itemsById.Values
                    .Where(s => s.ItemGroupId.HasValue
                        && expandedIncludedGroups.Contains(s.ItemGroupId.Value)
                        && !expandedExcludedGroups.Contains(s.ItemGroupId.Value))
                    .Select(s => s.Id)
                    .ToHashSet();
                // Show the selected group names (children count as part of that group).
                var includedNames = allGroups
                    .Where(g => configuredItemGroupIds.Contains(g.Id))
                    .Select(g => g.Name).ToList();
                // One matched name gives "X (incl. children)". Three names give "A, B (+1 more)".
                // Two names give "A, B (+0 more)". When no configured id matches a group, the
                // label is null.
                salesScope = includedNames.Count switch
                {
                    0 => null,
                    1 => includedNames[0] + " (incl. children)",
                    _ => string.Join(", ", includedNames.Take(2))
                        + $" (+{includedNames.Count - 2} more)"
                };
                if (salesScope != null && salesHeadWouldBeUseless)
                    salesScope += " - set on Total Sales in the GP PL mapping";
            }
            else if (expandedExcludedGroups.Count > 0)
            {
                // Exclusion-only: counts every item except those in excluded groups
                // and their descendant groups.
                salesAllowedStockItemIds = itemsById.Values
                    .Where(s => !s.ItemGroupId.HasValue
                        || !expandedExcludedGroups.Contains(s.ItemGroupId.Value))
                    .Select(s => s.Id)
                    .ToHashSet();
                // In exclusion-only mode, items that have no group stay allowed.
                salesScope = "All except excluded groups";
            }
        }

        // Report-total sales and cost of the filtered sale lines (for the overall GP %).
        decimal ahReportSales = 0m, ahReportSalesCost = 0m;

        // ── Stage 1: compute each row for every period ──────────────
        var periodKeys = calcPeriods.Select(p => p.Key).ToList();
        // Every catalog row is pre-filled with 0 for every calculation key, hidden ones included.
        // Rows a window never writes therefore read as 0, and Stage 2 lookups find every visible
        // key.
        var rowValues = new Dictionary<string, Dictionary<string, decimal>>();
        foreach (var item in GpPlCatalog.Items)
        {
            rowValues[item.Key] = new Dictionary<string, decimal>();
            foreach (var k in periodKeys) rowValues[item.Key][k] = 0m;
        }

        // Only posted vouchers inside the calculation range are loaded, and memorandum and
        // reversing-journal categories are skipped. The projection keeps just the ledger lines and
        // item lines that the netting below needs. AsSplitQuery loads the two collections in
        // separate SQL queries.
        var vouchers = await _db.Vouchers.AsNoTracking().AsSplitQuery()
            .Where(v => v.CompanyId == request.CompanyId
                && v.Status == VoucherStatus.Posted
                && v.VoucherDate >= calcFromDate
                && v.VoucherDate <= reportToDate
                && v.VoucherType.Category != VoucherCategory.Memorandum
                && v.VoucherType.Category != VoucherCategory.ReversingJournal)
            .Select(v => new
            {
                v.Id,
                v.VoucherDate,
                v.VoucherType.Category,
                v.BuyerName,
                v.Narration,
                Lines = v.Lines.Select(l => new { l.LedgerId, l.Side, l.Amount }).ToList(),
                ItemLines = v.ItemLines.Select(il => new { il.StockItemId, il.Quantity, il.Amount }).ToList()
            })
            .ToListAsync(cancellationToken);

        // This running value is the previous window's closing stock. It starts at the ledger
        // opening, which stays 0 on the valuation basis, and is overwritten after each window.
        var openingStock = trueOpening;

        var tradingSalesLedgerIds = ledgers.Where(l => l.LedgerClassification == LedgerClassification.TurnoverForTrading)
            .Select(l => l.Id).ToHashSet();
        var tradingPurchaseLedgerIds = ledgers.Where(l => l.LedgerClassification == LedgerClassification.PurchaseForTrading)
            .Select(l => l.Id).ToHashSet();

        // Posted sale value per ledger and sale value without a ledger, for the cross-check.
        var salesByLedger = new Dictionary<Guid, decimal>();
        // These two accumulators collect only visible windows across the whole loop and feed
        // BuildCrossVerificationAsync. Several steps add to them, roll them back or replace them.
        decimal salesWithoutLedger = 0m;

        var breakdownByHead = BreakdownHeads.ToDictionary(h => h,
            _ => new Dictionary<Guid, Dictionary<string, decimal>>());

        // Reserve and depreciation count only ledgers that also sit in an expense head.
        var expenseLedgerIds = headLedgerMap["DirectExpenses"]
            .Concat(headLedgerMap["AllOtherExpense"])
            .Concat(headLedgerMap["GroupCost"])
            .ToHashSet();
        var reserveSet = headLedgerMap["Reserve"].Where(expenseLedgerIds.Contains).ToHashSet();
        var depreciationSet = headLedgerMap["DepreciationAddBack"].Where(expenseLedgerIds.Contains).ToHashSet();

        var totalSalesLedgerIds = headLedgerMap.TryGetValue("TotalSales", out var tsIds) ? tsIds : new HashSet<Guid>();
        var purchaseLedgerIds = headLedgerMap.TryGetValue("Purchases", out var purIds) ? purIds : new HashSet<Guid>();

        for (var pi = 0; pi < calcPeriods.Count; pi++)
        {
            var period = calcPeriods[pi];
            bool isExtendWindow = period.Key.StartsWith("~");
            // Openings apply only when the window begins exactly on a financial-year start. A
            // hidden window starting at the year start receives the openings, and later windows in
            // the same year do not.
            var applyOpening = period.FromDate == FinancialYearHelper.GetCurrentFinancialYearStart(period.FromDate);
            var periodVouchers = vouchers
                .Where(v => v.VoucherDate >= period.FromDate && v.VoucherDate <= period.ToDate)
                .ToList();

            // ── Total Sales and its split ────────────────────────────
            decimal periodSales = 0m;          // total sales
            decimal periodPrimarySales = 0m;   // sales excluding branch transfers
            decimal soldStockCost = 0m;        // stock cost of every sold item
            decimal filteredSales = 0m;        // sale value of the allowed items
            decimal filteredCost = 0m;         // stock cost of the allowed items
            // These copies let the trading-ledger override below undo this window's applyChange
            // contributions before it adds its own per-ledger values.
            var salesByLedgerBefore = new Dictionary<Guid, decimal>(salesByLedger);
            var salesWithoutLedgerBefore = salesWithoutLedger;

            foreach (var sale in periodVouchers
                .Where(v => v.Category == VoucherCategory.Sales)
                .ToList())
            {
                // A sale counts as a branch transfer when the buyer name contains "branch" or the
                // narration contains "branch transfer", ignoring case. Such sales stay in Total
                // Sales but not in Primary Sales.
                bool isBranchTransfer = (sale.BuyerName?.Contains("branch", StringComparison.OrdinalIgnoreCase) ?? false)
                    || (sale.Narration != null && sale.Narration.Contains("branch transfer", StringComparison.OrdinalIgnoreCase));
                if (salesAllowedStockItemIds != null)
                {
                    var allowedItemLines = sale.ItemLines
                        .Where(il => salesAllowedStockItemIds.Contains(il.StockItemId)).ToList();
                    var gridAllowedRaw = allowedItemLines.Sum(il => il.Amount);
                    // In filtered mode, a sale with no positive allowed item value is skipped
                    // entirely, including its ledger split. Items missing from the lookup still
                    // add value here but no cost. For example, 10 units at rate 40 with amount 600
                    // give filtered sales 600 and cost 400.
                    if (gridAllowedRaw > 0m)
                    {
                        periodSales += gridAllowedRaw;
                        applyChange(sale.Lines.Select(l => (l.LedgerId, l.Side, l.Amount)), BalanceType.Credit, gridAllowedRaw, isExtendWindow);
                        if (!isBranchTransfer)
                            periodPrimarySales += gridAllowedRaw;
                        foreach (var il in allowedItemLines)
                        {
                            if (itemsById.TryGetValue(il.StockItemId, out var stockItem))
                            {
                                var rate = materialCost.RateFor(stockItem, sale.VoucherDate);
                                soldStockCost += il.Quantity * rate;
                                filteredSales += il.Amount;
                                filteredCost += il.Quantity * rate;
                            }
                        }
                    }
                }
                else
                {
                    // The unfiltered gross value prefers the item-line total. Next comes the net
                    // credit on Total Sales ledgers, and last the voucher's total debit. For
                    // example, a voucher without item lines that credits a sales ledger 1000
                    // yields 1000.
                    var entrySum = sale.ItemLines.Sum(il => il.Amount);
                    decimal grossRaw;
                    if (entrySum > 0m)
                    {
                        grossRaw = entrySum;
                    }
                    else
                    {
                        var netCredit = sale.Lines.Where(l => totalSalesLedgerIds.Contains(l.LedgerId))
                            .Sum(l => l.Side == BalanceType.Credit ? l.Amount : -l.Amount);
                        grossRaw = netCredit > 0m
                            ? netCredit
                            : sale.Lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount);
                    }
                    periodSales += grossRaw;

                    applyChange(sale.Lines.Select(l => (l.LedgerId, l.Side, l.Amount)), BalanceType.Credit, grossRaw, isExtendWindow);

                    if (!isBranchTransfer)
                        periodPrimarySales += grossRaw;

                    // The sold stock cost covers every known item. Unknown items add their amount
                    // to filtered sales without any cost, which can raise the GP % for that
                    // window.
                    foreach (var il in sale.ItemLines)
                    {
                        if (itemsById.TryGetValue(il.StockItemId, out var stockItem))
                        {
                            var rate = materialCost.RateFor(stockItem, sale.VoucherDate);
                            soldStockCost += il.Quantity * rate;
                            if (salesAllowedStockItemIds == null || salesAllowedStockItemIds.Contains(il.StockItemId))
                            {
                                filteredSales += il.Amount;
                                filteredCost += il.Quantity * rate;
                            }
                        }
                        else if (salesAllowedStockItemIds == null)
                        {
                            filteredSales += il.Amount;
                        }
                    }
                }
            }

            // No sale vouchers: take the net credit on the Total Sales ledgers.
            if (periodSales == 0m && salesAllowedStockItemIds == null)
            {
                // This fallback nets all period lines on the Total Sales ledgers and floors the
                // result at 0, treating all of it as primary. It writes per-ledger values directly
                // instead of through applyChange, and only for visible windows.
                var ledgerSales = periodVouchers.SelectMany(v => v.Lines)
                    .Where(l => totalSalesLedgerIds.Contains(l.LedgerId))
                    .Sum(l => l.Side == BalanceType.Credit ? l.Amount : -l.Amount);
                periodSales = Math.Max(0m, ledgerSales);
                periodPrimarySales = periodSales;
                if (periodSales > 0m && !isExtendWindow)
                {
                    foreach (var byLedger in periodVouchers.SelectMany(v => v.Lines)
                        .Where(l => totalSalesLedgerIds.Contains(l.LedgerId))
                        .GroupBy(l => l.LedgerId))
                    {
                        var amount = byLedger.Sum(l => l.Side == BalanceType.Credit ? l.Amount : -l.Amount);
                        salesByLedger[byLedger.Key] = (salesByLedger.TryGetValue(byLedger.Key, out var prev) ? prev : 0m) + amount;
                    }
                }
            }

            // Sales returns (credit notes) reduce sales and the sold stock.
            foreach (var note in periodVouchers.Where(v => v.Category == VoucherCategory.CreditNote))
            {
                // Returns mirror the sale paths. They reduce both total and primary sales whether
                // or not the return is a branch transfer. The negative amount passed to
                // applyChange, with debit as the positive side, shrinks the same ledgers' shares.
                if (salesAllowedStockItemIds != null)
                {
                    var allowedItemLines = note.ItemLines
                        .Where(il => salesAllowedStockItemIds.Contains(il.StockItemId)).ToList();
                    var returnAllowed = allowedItemLines.Sum(il => il.Amount);
                    if (returnAllowed > 0m)
                    {
                        periodSales -= returnAllowed;
                        periodPrimarySales -= returnAllowed;
                        applyChange(note.Lines.Select(l => (l.LedgerId, l.Side, l.Amount)), BalanceType.Debit, -returnAllowed, isExtendWindow);
                        foreach (var il in allowedItemLines)
                        {
                            if (itemsById.TryGetValue(il.StockItemId, out var stockItem))
                            {
                                var rate = materialCost.RateFor(stockItem, note.VoucherDate);
                                soldStockCost -= il.Quantity * rate;
                                filteredSales -= il.Amount;
                                filteredCost -= il.Quantity * rate;
                            }
                        }
                    }
                }
                else
                {
                    var gridSum = note.ItemLines.Sum(il => il.Amount);
                    var netDebit = note.Lines.Where(l => totalSalesLedgerIds.Contains(l.LedgerId))
                        .Sum(l => l.Side == BalanceType.Debit ? l.Amount : -l.Amount);
                    // The return value prefers the item-line total. Otherwise it uses the net
                    // debit on Total Sales ledgers, never below 0.
                    var returnValue = gridSum > 0m ? gridSum : Math.Max(0m, netDebit);
                    periodSales -= returnValue;
                    periodPrimarySales -= returnValue;
                    applyChange(note.Lines.Select(l => (l.LedgerId, l.Side, l.Amount)), BalanceType.Debit, -returnValue, isExtendWindow);
                    foreach (var il in note.ItemLines)
                    {
                        if (itemsById.TryGetValue(il.StockItemId, out var stockItem))
                        {
                            var rate = materialCost.RateFor(stockItem, note.VoucherDate);
                            soldStockCost -= il.Quantity * rate;
                            if (salesAllowedStockItemIds == null || salesAllowedStockItemIds.Contains(il.StockItemId))
                            {
                                filteredSales -= il.Amount;
                                filteredCost -= il.Quantity * rate;
                            }
                        }
                        else if (salesAllowedStockItemIds == null)
                        {
                            filteredSales -= il.Amount;
                        }
                    }
                }
            }

            // Unfiltered with trading sales ledgers: total sales come from those ledgers
            // (keeping the branch-transfer portion), and they replace the per-ledger split.
            if (salesAllowedStockItemIds == null && tradingSalesLedgerIds.Count > 0)
            {
                // Each trading ledger's net credit includes its own applied opening. Only ledgers
                // that appear in this window's lines form entries, so a window without such lines
                // keeps the voucher-based figures.
                var tradingByLedger = periodVouchers.SelectMany(v => v.Lines)
                    .Where(l => tradingSalesLedgerIds.Contains(l.LedgerId))
                    .GroupBy(l => l.LedgerId)
                    .ToDictionary(grp => grp.Key,
                        grp => grp.Sum(l => l.Side == BalanceType.Credit ? l.Amount : -l.Amount)
                            + OpeningAdjust([grp.Key], BalanceType.Credit));
                if (tradingByLedger.Count > 0)
                {
                    // The branch portion found from vouchers carries over. For example, vouchers
                    // giving 1000 with 200 branch and trading ledgers netting 1100 produce Total
                    // 1100 and Primary 900.
                    var branchPortion = periodSales - periodPrimarySales;
                    periodSales = tradingByLedger.Values.Sum();
                    periodPrimarySales = periodSales - branchPortion;
                    // Restoring the pre-window snapshot removes this window's sale and return
                    // splits, so the trading ledgers' values are not counted twice.
                    salesByLedger.Clear();
                    foreach (var kvp in salesByLedgerBefore)
                        salesByLedger[kvp.Key] = kvp.Value;
                    salesWithoutLedger = salesWithoutLedgerBefore;
                    if (!isExtendWindow)
                    {
                        foreach (var kvp in tradingByLedger)
                            salesByLedger[kvp.Key] = (salesByLedger.TryGetValue(kvp.Key, out var prev) ? prev : 0m) + kvp.Value;
                    }
                }
            }

            // Books sales: net credit on the sales ledgers plus their applied opening.
            var booksSalesIds = allLedgerIds.Count > 0 ? allLedgerIds : tradingSalesLedgerIds;
            // When neither sales-ledger set has members, books sales equal the voucher figure.
            var booksSales = booksSalesIds.Count > 0
                ? periodVouchers.SelectMany(v => v.Lines)
                    .Where(l => booksSalesIds.Contains(l.LedgerId))
                    .Sum(l => l.Side == BalanceType.Credit ? l.Amount : -l.Amount)
                  + OpeningAdjust(booksSalesIds, BalanceType.Credit)
                : periodSales;
            // The voucher figure is kept before books sales replace it, because GP of MC Value,
            // the GP % fallback and the rolled-forward closing use it.
            var voucherSales = periodSales;
            var nonPrimarySales = periodSales - periodPrimarySales;
            if (salesAllowedStockItemIds == null)
            {
                // Unfiltered sales take the books value, keeping the same non-primary portion. For
                // example, voucher 1100 with primary 900 and books 1150 give Total 1150 and
                // Primary 950. Filtered sales keep the voucher values.
                periodSales = booksSales;
                periodPrimarySales = booksSales - nonPrimarySales;
            }

            rowValues["TotalSales"][period.Key] = Math.Round(periodSales, 2, MidpointRounding.AwayFromZero);
            rowValues["PrimarySales"][period.Key] = Math.Round(periodPrimarySales, 2, MidpointRounding.AwayFromZero);

            // ── Purchases ──
            var purchaseVouchers = periodVouchers.Where(v => v.Category == VoucherCategory.Purchase).ToList();
            decimal periodPurchase;
            // With trading purchase ledgers, purchases are their net debit plus applied opening,
            // and debit notes are not subtracted separately. Otherwise purchases come from
            // purchase-voucher item lines, or from the net debit on the Purchases head when those
            // lines total 0.
            if (tradingPurchaseLedgerIds.Count > 0)
            {
                periodPurchase = periodVouchers.SelectMany(v => v.Lines)
                    .Where(l => tradingPurchaseLedgerIds.Contains(l.LedgerId))
                    .Sum(l => l.Side == BalanceType.Debit ? l.Amount : -l.Amount)
                    + OpeningAdjust(tradingPurchaseLedgerIds, BalanceType.Debit);
            }
            else
            {
                periodPurchase = purchaseVouchers.Sum(v => v.ItemLines.Sum(il => il.Amount));
                if (periodPurchase == 0m)
                {
                    periodPurchase = periodVouchers.SelectMany(v => v.Lines)
                        .Where(l => purchaseLedgerIds.Contains(l.LedgerId))
                        .Sum(l => l.Side == BalanceType.Debit ? l.Amount : -l.Amount);
                }
                // Purchase returns (debit notes).
                foreach (var debitNote in periodVouchers.Where(v => v.Category == VoucherCategory.DebitNote))
                {
                    var gridSum = debitNote.ItemLines.Sum(il => il.Amount);
                    var netCredit = debitNote.Lines.Where(l => purchaseLedgerIds.Contains(l.LedgerId))
                        .Sum(l => l.Side == BalanceType.Credit ? l.Amount : -l.Amount);
                    // Each debit note removes its item-line total, or else its net credit on the
                    // purchase ledgers floored at 0.
                    periodPurchase -= gridSum > 0m ? gridSum : Math.Max(0m, netCredit);
                }
            }
            rowValues["Purchases"][period.Key] = Math.Round(periodPurchase, 2, MidpointRounding.AwayFromZero);

            // Direct Expenses + breakdown.
            var periodLines = periodVouchers.SelectMany(v => v.Lines).ToList();
            var directExpenses = ComputeHead("DirectExpenses", BalanceType.Debit);
            rowValues["DirectExpenses"][period.Key] = Math.Round(directExpenses, 2, MidpointRounding.AwayFromZero);
            foreach (var head in BreakdownHeads)
            {
                if (!headLedgerMap.TryGetValue(head, out var lset) || lset.Count == 0) continue;
                // Other Income nets credits as positive, and every other breakdown head nets
                // debits.
                var positive = head == "OtherIncome" ? BalanceType.Credit : BalanceType.Debit;
                // Ledgers touched this period, plus the head's applied opening ledgers —
                // so an unmoved ledger still gets its row.
                var touched = periodLines.Where(l => lset.Contains(l.LedgerId)).ToLookup(l => l.LedgerId);
                // The candidates are the ledgers touched this window plus, in an opening window,
                // the head's ledgers with a non-zero opening. Untouched ledgers netting 0 are
                // skipped. A touched ledger netting 0 still gets an explicit 0 entry.
                foreach (var lid in touched.Select(grp => grp.Key).Concat(applyOpening ? lset.Where(openingSigned.ContainsKey) : Enumerable.Empty<Guid>()).Distinct())
                {
                    var value = touched[lid].Sum(l => l.Side == positive ? l.Amount : -l.Amount)
                              + OpeningAdjust([lid], positive);
                    if (value == 0 && !touched.Contains(lid)) continue;
                    if (!breakdownByHead[head].TryGetValue(lid, out var p)) breakdownByHead[head][lid] = p = new();
                    p[period.Key] = value;
                }
            }

            // GP % = (filtered sales - their stock cost) / filtered sales × 100; without
            // filtered sales it falls back to voucher sales against the sold stock cost.
            decimal gpPercent = 0m;
            // For example, filtered sales 600 at cost 400 give (600 - 400) / 600 × 100 = 33.33.
            // The fallback needs unfiltered sales and a positive voucher figure and cost.
            // Otherwise the value stays 0.
            if (filteredSales > 0m)
                gpPercent = Math.Round((filteredSales - filteredCost) / filteredSales * 100m, 2, MidpointRounding.AwayFromZero);
            else if (salesAllowedStockItemIds == null && voucherSales > 0m && soldStockCost > 0m)
                gpPercent = Math.Round((voucherSales - soldStockCost) / voucherSales * 100m, 2, MidpointRounding.AwayFromZero);
            rowValues["GpPercent"][period.Key] = gpPercent;

            // Only visible windows add to the report totals used by the total-column GP %.
            if (!period.Key.StartsWith("~"))
            {
                ahReportSales += filteredSales;
                ahReportSalesCost += filteredCost;
            }

            // GP of MC Value = voucher sales - stock cost of the sold items.
            decimal headMcCost = soldStockCost;
            // This uses the voucher figure, not books sales, and a filtered run counts only
            // allowed items in both terms.
            var mcValue = voucherSales - headMcCost;
            rowValues["GpMcValue"][period.Key] = Math.Round(mcValue, 2, MidpointRounding.AwayFromZero);
            var grossMargin = mcValue - directExpenses;

            // Opening stock: valuation figure, the ledger snapshots before the period
            // (when the previous period has one), or the previous period's closing.
            decimal openingRowValue;
            if (valuationStockByMonthStart != null)
            {
                // On the valuation basis, opening stock is the stock value before the period start
                // date.
                openingRowValue = valuationStockByMonthStart[period.FromDate];
            }
            else if (stockBasis.UseLedger && pi > 0)
            {
                var prevPeriod = calcPeriods[pi - 1];
                // Snapshot sums are used only when the previous window held a snapshot. Each stock
                // ledger contributes its latest value dated before this window. Otherwise the
                // prior window's closing carries over.
                if (allStockValueEntries.Any(e => e.AsOfDate >= prevPeriod.FromDate && e.AsOfDate <= prevPeriod.ToDate))
                {
                    openingRowValue = allStockValueEntries
                        .Where(e => e.AsOfDate < period.FromDate)
                        .GroupBy(e => e.LedgerId)
                        .Select(grp => grp.OrderByDescending(e => e.AsOfDate).First())
                        .Sum(e => e.Value);
                }
                else
                {
                    openingRowValue = openingStock;
                }
            }
            else
            {
                // This branch is reached only on the ledger basis for the first window, which
                // therefore starts from the ledger stock at the calculation start.
                openingRowValue = pi == 0 ? trueOpening : openingStock;
            }
            rowValues["OpeningStock"][period.Key] = Math.Round(openingRowValue, 2, MidpointRounding.AwayFromZero);

            // Closing stock: valuation figure, latest ledger snapshot per ledger up to the
            // period end, or rolled forward from the opening.
            var closingEntries = allStockValueEntries
                .Where(e => e.AsOfDate <= period.ToDate)
                .GroupBy(e => e.LedgerId)
                .Select(grp => grp.OrderByDescending(e => e.AsOfDate).First())
                .ToList();
            decimal closingRowValue;
            if (valuationStockByMonthStart != null)
                closingRowValue = valuationStockByMonthStart[period.ToDate.AddDays(1)];
            else if (closingEntries.Count > 0)
                closingRowValue = closingEntries.Sum(e => e.Value);
            else
                closingRowValue = openingRowValue + periodPurchase + grossMargin - voucherSales;

            // Gross Profit = Sales + Closing Stock - Opening Stock - Purchases - Direct Expenses
            // when the stock is known and sales are unfiltered; otherwise the sales margin.
            var grossProfit = (valuationStockByMonthStart != null || closingEntries.Count > 0) && salesAllowedStockItemIds == null
                ? booksSales + closingRowValue - openingRowValue - periodPurchase - directExpenses
                : grossMargin;

            rowValues["GrossProfit"][period.Key] = Math.Round(grossProfit, 2, MidpointRounding.AwayFromZero);
            rowValues["ClosingStock"][period.Key] = Math.Round(closingRowValue, 2, MidpointRounding.AwayFromZero);

            // The unrounded closing value seeds the next window's opening.
            openingStock = closingRowValue;

            // Indirect income / indirect expense / reserves / depreciation.
            var otherInc = ComputeHead("OtherIncome", BalanceType.Credit);
            rowValues["OtherIncome"][period.Key] = Math.Round(otherInc, 2, MidpointRounding.AwayFromZero);

            var ownPurchase = ComputeHead("AllOtherExpense", BalanceType.Debit);
            rowValues["AllOtherExpense"][period.Key] = Math.Round(ownPurchase, 2, MidpointRounding.AwayFromZero);
            // Exclusive Cost copies the All Other Expense figure and feeds the net profit.
            var allIePurchase = ownPurchase;
            rowValues["ExclusiveCost"][period.Key] = Math.Round(allIePurchase, 2, MidpointRounding.AwayFromZero);

            var groupCost = ComputeHead("GroupCost", BalanceType.Debit);
            rowValues["GroupCost"][period.Key] = Math.Round(groupCost, 2, MidpointRounding.AwayFromZero);

            var reserveGen = ComputeSetHead(reserveSet);
            var depBack = ComputeSetHead(depreciationSet);
            rowValues["Reserve"][period.Key] = Math.Round(reserveGen, 2, MidpointRounding.AwayFromZero);
            rowValues["DepreciationAddBack"][period.Key] = Math.Round(depBack, 2, MidpointRounding.AwayFromZero);

            // Net profit = Gross Profit + Other Income - All IE Purchase - Group Cost.
            var netProfit = grossProfit + otherInc - allIePurchase - groupCost;
            rowValues["NetProfit"][period.Key] = Math.Round(netProfit, 2, MidpointRounding.AwayFromZero);

            // Flows take debits only, with no opening and no credit offset. A head missing from
            // the mapping yields 0.
            var repaymentPaid = ComputeFlow("RepaymentPaid");
            var taxPaid = ComputeFlow("IncomeTaxPaid");
            rowValues["RepaymentPaid"][period.Key] = Math.Round(repaymentPaid, 2, MidpointRounding.AwayFromZero);
            rowValues["IncomeTaxPaid"][period.Key] = Math.Round(taxPaid, 2, MidpointRounding.AwayFromZero);

            // Net effect = Net profit + Reserves + Dep. - Repayment - Tax.
            var net = netProfit + reserveGen + depBack - repaymentPaid - taxPaid;
            rowValues["NetEffect"][period.Key] = Math.Round(net, 2, MidpointRounding.AwayFromZero);

            // Both ratios use primary sales and are 0 when primary sales are zero or negative.
            rowValues["TotalGpPercent"][period.Key] = periodPrimarySales > 0
                ? Math.Round(grossProfit / periodPrimarySales * 100m, 2, MidpointRounding.AwayFromZero) : 0m;
            rowValues["NpPercent"][period.Key] = periodPrimarySales > 0
                ? Math.Round(netProfit / periodPrimarySales * 100m, 2, MidpointRounding.AwayFromZero) : 0m;

            // Applied opening of the given ledgers, signed so the positive side counts plus; it
            // applies only in the window that starts a financial year.
            decimal OpeningAdjust(IEnumerable<Guid> ledgerIds, BalanceType positive)
            {
                // This local function reads the applyOpening value of the current iteration, so
                // each window decides for itself.
                if (!applyOpening) return 0m;
                // For example, a credit opening of 500 is stored as -500 and returns 500 when
                // credit is the positive side.
                var debit = ledgerIds.Sum(id => openingSigned.TryGetValue(id, out var o) ? o : 0m);
                return positive == BalanceType.Debit ? debit : -debit;
            }

            // Period net of a head's ledgers on its positive side, plus their applied opening.
            decimal ComputeHead(string headKey, BalanceType positive)
            {
                // A head missing from the mapping, or one with no ledgers, contributes 0 without
                // adding an opening.
                if (!headLedgerMap.TryGetValue(headKey, out var ids) || ids.Count == 0) return 0m;
                return periodLines.Where(l => ids.Contains(l.LedgerId))
                    .Sum(l => l.Side == positive ? l.Amount : -l.Amount)
                    + OpeningAdjust(ids, positive);
            }

            // Period net debit of an expense ledger set, plus its applied opening.
            decimal ComputeSetHead(HashSet<Guid> ids)
                => periodLines.Where(l => ids.Contains(l.LedgerId))
                    .Sum(l => l.Side == BalanceType.Debit ? l.Amount : -l.Amount)
                   + OpeningAdjust(ids, BalanceType.Debit);

            // Cash paid out through a head's ledgers: their debits only.
            decimal ComputeFlow(string headKey)
                => headLedgerMap.TryGetValue(headKey, out var ids)
                    ? periodLines.Where(l => l.Side == BalanceType.Debit && ids.Contains(l.LedgerId)).Sum(l => l.Amount)
                    : 0m;
        }

        // ── Stage 2: assemble rows with the report-total column ────────────────
        var rows = new List<GpPlRowDto>();
        foreach (var item in GpPlCatalog.Items)
        {
            // Only visible period keys are copied, so hidden "~" windows never reach the output or
            // the totals.
            var values = periods.ToDictionary(p => p.Key, p => rowValues[item.Key][p.Key]);

            // Opening / Closing Stock are point-in-time balances, so their total column
            // shows the first opening and the last closing.
            decimal pct;
            if (item.Key == "OpeningStock")
            {
                // With no periods, both stock totals are 0.
                pct = periods.Count > 0 ? values[periods[0].Key] : 0m;
            }
            else if (item.Key == "ClosingStock")
            {
                pct = periods.Count > 0 ? values[periods[^1].Key] : 0m;
            }
            else if (item.Key == "GpPercent")
            {
                // The total GP % comes from the raw report totals, not from averaging the
                // per-window percentages. Without filtered sales, it falls back to the summed GP
                // of MC Value over summed Total Sales.
                if (ahReportSales > 0m)
                    pct = Math.Round((ahReportSales - ahReportSalesCost) / ahReportSales * 100m, 2, MidpointRounding.AwayFromZero);
                else
                {
                    // RowTotal sums the already rounded visible values of a row.
                    var tot = RowTotal("TotalSales");
                    var gpv = RowTotal("GpMcValue");
                    pct = tot > 0m ? Math.Round(gpv / tot * 100m, 2, MidpointRounding.AwayFromZero) : 0m;
                }
            }
            else if (item.Key == "TotalGpPercent" || item.Key == "NpPercent")
            {
                // Report-total Gross / Net Profit as a share of report-total Primary Sales.
                var salesTotal = RowTotal("PrimarySales");
                var basisTotal = RowTotal(item.Key == "TotalGpPercent" ? "GrossProfit" : "NetProfit");
                pct = salesTotal > 0m ? Math.Round(basisTotal / salesTotal * 100m, 2, MidpointRounding.AwayFromZero) : 0m;
            }
            else
            {
                // Every other row's total is the sum of its rounded visible values.
                pct = values.Values.Sum(v => v);
            }

            // Configured account-group count and resolved ledger count of the head.
            int ledgerCount = 0;
            // Both counts stay 0 when the head has no configuration or mapping entry.
            int inheritedCount = 0;
            if (headLedgerMap.TryGetValue(item.Key, out var hset))
                inheritedCount = hset.Count;
            if (headConfigs.TryGetValue(item.Key, out var hcfg))
                ledgerCount = DeserializeGuids(hcfg.AccountGroupIdsJson).Count;

            // The total is rounded again after summing. The breakdown lookup assumes that every
            // head HasBreakdown accepts is also among BreakdownHeads, since breakdownByHead holds
            // only those keys.
            rows.Add(new GpPlRowDto(item.Key, item.Name, item.Section, item.CalculationLogic, item.IsCalculated, item.IsSubtotalOrTotal, ledgerCount, inheritedCount, values,
                Math.Round(pct, 2, MidpointRounding.AwayFromZero),
                GpPlCatalog.HasBreakdown(item.Key)
                    ? BuildChildren(item.Key, mapping, breakdownByHead[item.Key], groups, ledgers, periods)
                    : null));
        }

        // The cross-check receives the report dates, not the calculation start, along with the
        // per-ledger and ledger-less sale values from visible windows.
        var crossCheck = await BuildCrossVerificationAsync(request.CompanyId,
            reportFromDate, reportToDate, rows, groups, ledgers, headLedgerMap,
            salesByLedger, salesWithoutLedger, cancellationToken);

        // The stock basis flag and its label report whichever source the opening and closing stock
        // rows used.
        return new GpPlReportDto(reportName, reportFromDate, reportToDate, periods, rows, crossCheck,
            stockBasis.UseLedger,
            stockBasis.UseLedger ? "Stock-in-Hand ledger" : "Inventory valuation",
            salesScope);

        // Spreads a sale (or, negative, a return) counted into Total Sales over the voucher's
        // sales ledgers by their share of its positive-side net; a voucher posting to no sales
        // ledger adds to the sale value without a ledger. Hidden windows are not counted.
        void applyChange(IEnumerable<(Guid LedgerId, BalanceType Side, decimal Amount)> lines,
            BalanceType positive, decimal amount, bool isHiddenWindow)
        {
            // Hidden windows change neither accumulator, so the cross-check covers the report
            // range only.
            if (isHiddenWindow) return;
            var salesIds = allLedgerIds.Count > 0 ? allLedgerIds : tradingSalesLedgerIds;
            // Each sales ledger's share is its net on the positive side. For example, a voucher
            // crediting A 600 and B 400 with amount 800 gives A 480 and B 320, and a return of
            // -800 removes the same amounts.
            var shares = lines.Where(l => salesIds.Contains(l.LedgerId))
                .GroupBy(l => l.LedgerId)
                .Select(g => (LedgerId: g.Key, Net: g.Sum(l => l.Side == positive ? l.Amount : -l.Amount)))
                .Where(x => x.Net != 0m)
                .ToList();
            var totalNet = shares.Sum(x => x.Net);
            // Lines that touch no sales ledger, or that net to 0, send the whole amount to the
            // ledger-less total.
            if (totalNet == 0m)
            {
                salesWithoutLedger += amount;
                return;
            }
            foreach (var (ledgerId, net) in shares)
                salesByLedger[ledgerId] = salesByLedger.GetValueOrDefault(ledgerId) + amount * net / totalNet;
        }

        // Report-total of a row over the visible periods.
        decimal RowTotal(string rowKey) => periods.Sum(p => rowValues[rowKey][p.Key]);
    }
}
