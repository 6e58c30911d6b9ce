/*
 * Builds the ledger-level breakdown behind one cell of a gross-profit / profit-and-loss report,
 * for one company and one date range. Handle first loads the company's account groups, ledgers and
 * head configurations into memory. For Opening and Closing Stock it re-runs the report query
 * through the mediator to get the cell value and builds one row per stock group. For every other
 * head it picks a ledger scope and reads posted vouchers in the range, trimming or scaling sales
 * vouchers by the allowed stock item groups. It then totals debit and credit per ledger, signs
 * each net by head, and groups the rows by account group.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using StockItem = BranoRel.Domain.Entities.Inventory.StockItem;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Drill-down for a single GP / P&L cell: the ledgers (grouped by account group) that make up one head over one
/// period (FromDate..ToDate).
/// </summary>
public class GetGpPlDrillDownQueryHandler : IRequestHandler<GetGpPlDrillDownQuery, GpPlDrillDownDto>
{
    /// <summary>
    /// Every query through this context filters on request.CompanyId and uses AsNoTracking, since
    /// the handler only reads.
    /// </summary>
    private readonly IApplicationDbContext _db;
    /// <summary>
    /// Used only to re-run GetGpPlReportQuery for the stock heads, so the drill total equals the
    /// value the report shows in that cell.
    /// </summary>
    private readonly IMediator _mediator;

    public GetGpPlDrillDownQueryHandler(IApplicationDbContext db, IMediator mediator)
    {
        _db = db;
        _mediator = mediator;
    }

    public async Task<GpPlDrillDownDto> Handle(GetGpPlDrillDownQuery request, CancellationToken cancellationToken)
    {
        // A head key missing from the catalog still works; its raw key becomes the display name.
        var catalogEntry = GpPlCatalog.Items.FirstOrDefault(i => i.Key == request.HeadKey);
        var headName = catalogEntry?.Name ?? request.HeadKey;

        // Groups, ledgers and configurations are loaded once; the local functions below walk these
        // in-memory lists instead of querying again.
        var drillGroups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);
        var ledgers = await _db.Ledgers.AsNoTracking()
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);
        // ToDictionaryAsync expects at most one configuration per HeadKey for the company; a
        // duplicate key makes the dictionary build throw.
        var headConfigs = await _db.GpPlHeadConfigurations.AsNoTracking()
            .Where(c => c.CompanyId == request.CompanyId)
            .ToDictionaryAsync(c => c.HeadKey, cancellationToken);
        // Lookup by id that IsUnderGroup uses to climb from a group to its parents.
        var drillGroupById = drillGroups.ToDictionary(grp => grp.Id);

        // Inventory heads (Opening / Closing Stock): synthesize one drill row per stock group from the stock
        // valuation (ledger or inventory basis), plus a roll-forward row so the rows add up to the cell value.
        if (request.HeadKey is "OpeningStock" or "ClosingStock")
        {
            var isOpening = request.HeadKey == "OpeningStock";
            // The report runs over ReportFromDate..ReportToDate when given, so its period columns
            // match the report being drilled; otherwise it uses the drill period itself.
            var report = await _mediator.Send(
                new GetGpPlReportQuery(request.CompanyId,
                    request.ReportFromDate ?? request.FromDate,
                    request.ReportToDate ?? request.ToDate,
                    UseStockLedger: request.UseStockLedger), cancellationToken);
            var row = report.Rows.FirstOrDefault(r => r.RowKey == request.HeadKey);
            // The period column must match FromDate and ToDate exactly; with no match the row's
            // TotalValue is used, and a missing row gives 0.
            var period = report.Periods.FirstOrDefault(p => p.FromDate == request.FromDate && p.ToDate == request.ToDate);
            var periodVal = row == null ? 0m
                : period != null && row.MonthlyValues.TryGetValue(period.Key, out var v) ? v
                : row.TotalValue;

            string sourceName;
            List<StockGroupValuationDto> breakdown;
            if (report.UseStockLedger)
            {
                // The company's stock basis is resolved, then UseLedger is forced on because the
                // report itself ran on the stock-ledger basis.
                var basis = await Common.StockBasisResolver.ResolveAsync(_db, request.CompanyId, cancellationToken);
                basis = basis with { UseLedger = true };
                var ledger = await Common.StockBasisResolver.GetLedgerStockAsync(_db, request.CompanyId, basis,
                    request.FromDate, request.ToDate, cancellationToken);
                breakdown = ledger.ByGroup;
                sourceName = "Stock-in-Hand";
            }
            else
            {
                var stockVal = await Common.StockValuationCalculator.GetPeriodStockValuationAsync(
                    _db, request.CompanyId, request.FromDate, request.ToDate, cancellationToken);
                breakdown = stockVal.ByGroup;
                sourceName = "Inventory Valuation";
            }
            // Each stock group contributes its opening value for OpeningStock and its closing
            // value for ClosingStock.
            var pieces = breakdown
                .Select(b => (
                    GroupId: b.GroupId, GroupName: b.GroupName,
                    CurrentValue: isOpening ? b.OpeningValue : b.ClosingValue))
                .ToList();
            // Example: cell value 10,000.00 and group values summing to 9,250.40 give a residual
            // of 749.60, added as an extra row with Guid.Empty as its id; a residual under 0.01
            // either way adds no row.
            var residual = Math.Round(periodVal - pieces.Sum(x => x.CurrentValue), 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(residual) >= 0.01m)
                pieces.Add((Guid.Empty, "Roll-forward adjustment (purchases, cost of sales, direct costs)", residual));

            // Synthetic rows reuse the stock group id as the ledger id and put the full value into
            // OpeningBalance, Debit and Net, with no credit and no vouchers.
            var syntheticLedgers = pieces.Select(x => new GpPlDrillDownLedgerDto(
                    LedgerId: x.GroupId, LedgerName: x.GroupName, GroupName: sourceName,
                    OpeningBalance: x.CurrentValue, Debit: x.CurrentValue, Credit: 0m,
                    Net: x.CurrentValue, VouchersCount: 0))
                .ToList();
            // Each group summary wraps exactly one synthetic ledger with the same values, so the
            // group view and the ledger view add up alike.
            var groupSummaries = pieces.Select(x => new GpPlDrillDownGroupDto(
                    GroupId: x.GroupId, GroupName: x.GroupName, ParentGroupName: null,
                    Net: x.CurrentValue, Debit: x.CurrentValue, Credit: 0m, LedgersCount: 1, VouchersCount: 0,
                    Ledgers: new[] { new GpPlDrillDownLedgerDto(
                        LedgerId: x.GroupId, LedgerName: x.GroupName, GroupName: sourceName,
                        OpeningBalance: x.CurrentValue, Debit: x.CurrentValue, Credit: 0m,
                        Net: x.CurrentValue, VouchersCount: 0) }))
                .ToList();
            return new GpPlDrillDownDto(
                HeadKey: request.HeadKey,
                HeadName: headName,
                FromColumnLabel: request.PeriodLabel ?? "Period",
                ToColumnLabel: request.PeriodLabel ?? "Period",
                FromDate: request.FromDate,
                ToDate: request.ToDate,
                TotalAmount: periodVal,
                Ledgers: syntheticLedgers,
                Groups: groupSummaries);
        }

        // Ledger ids per head key, worked out from the groups, ledgers and head configurations
        // loaded above.
        var headLedgerMap = GpPlHeadMapper.Resolve(drillGroups, ledgers, headConfigs).Ledgers;

        // Climbs from the given group through its parents and returns true at the first group with
        // the given nature whose name contains the needle, ignoring case. The walk stops after 64
        // steps, at an unknown group, or at a null or empty parent, so a loop in parent links
        // cannot run forever.
        bool IsUnderGroup(Guid groupId, string needle, GroupNature nature)
        {
            var current = groupId;
            for (var depth = 0; depth < 64 && drillGroupById.TryGetValue(current, out var grp); depth++)
            {
                if (grp.Nature == nature && grp.Name.Contains(needle, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (grp.ParentGroupId is not { } parentId || parentId == Guid.Empty)
                    break;
                current = parentId;
            }
            return false;
        }

        // Total Sales / Primary Sales and Purchases resolve by group keyword, so a mis-configured mapping still
        // drills into the right Sales / Purchase ledgers; other heads use the configured ledger mapping.
        List<Ledger> HeadLedgers(string headKey)
        {
            if (headKey == "TotalSales" || headKey == "PrimarySales")
                return ledgers.Where(l => IsUnderGroup(l.AccountGroupId, "sales", GroupNature.Income)).ToList();
            if (headKey == "Purchases")
                return ledgers.Where(l => IsUnderGroup(l.AccountGroupId, "purchase", GroupNature.Expenses)).ToList();
            // A head with no mapping, or an empty one, gets no ledgers and so drills to an empty
            // result.
            if (headLedgerMap.TryGetValue(headKey, out var mappedIds) && mappedIds.Count > 0)
                return ledgers.Where(l => mappedIds.Contains(l.Id)).ToList();
            return new List<Ledger>();
        }

        List<Ledger> scope;
        // Gross-profit heads combine the sales, purchase and DirectExpenses ledgers; DistinctBy
        // keeps one copy of a ledger that appears in more than one of these lists.
        if (request.HeadKey == "GrossProfit" || request.HeadKey == "GpMcValue" || request.HeadKey == "GpPercent")
        {
            var gpSales = HeadLedgers("TotalSales");
            var gpPurchases = HeadLedgers("Purchases");
            var gpDirect = HeadLedgers("DirectExpenses");

            var gpScope = gpSales.Concat(gpPurchases).Concat(gpDirect);
            scope = gpScope.DistinctBy(l => l.Id).ToList();
        }
        else if (request.HeadKey == "ExclusiveCost")
        {
            var otherLedgers = HeadLedgers("AllOtherExpense");
            scope = otherLedgers.DistinctBy(l => l.Id).ToList();
        }
        else if (request.HeadKey == "NetProfit" || request.HeadKey == "NetEffect")
        {
            // Only the ledger's own group nature is checked here, not its ancestors'; ledgers
            // whose AccountGroup did not load are left out.
            var incomeExpenseScope = ledgers.Where(l =>
                l.AccountGroup != null &&
                (l.AccountGroup.Nature == GroupNature.Income || l.AccountGroup.Nature == GroupNature.Expenses));
            scope = incomeExpenseScope.DistinctBy(l => l.Id).ToList();

            if (request.HeadKey == "NetEffect")
            {
                // NetEffect also takes in the repayment and income-tax ledgers, which may sit
                // outside Income and Expense groups.
                var netEffectLedgers = scope.Concat(HeadLedgers("RepaymentPaid")).Concat(HeadLedgers("IncomeTaxPaid"));
                scope = netEffectLedgers.DistinctBy(l => l.Id).ToList();
            }

            // If no ledgers sit inside Income or Expense groups, fall back to the sales, purchase and other heads.
            if (scope.Count == 0)
            {
                var fullFallback = HeadLedgers("TotalSales")
                    .Concat(HeadLedgers("Purchases"))
                    .Concat(HeadLedgers("OtherIncome"))
                    .Concat(HeadLedgers("AllOtherExpense"));
                scope = fullFallback.DistinctBy(l => l.Id).ToList();
            }
        }
        else
        {
            scope = HeadLedgers(request.HeadKey);
        }
        // Hash set used inside the voucher query so that only lines posted to scoped ledgers come
        // back.
        var matchedLedgerIds = scope.Select(l => l.Id).ToHashSet();

        // The item-group filters always come from the TotalSales head configuration, whatever head
        // is drilled; they only take effect further down for sales drill-downs.
        headConfigs.TryGetValue("TotalSales", out var gpHeadCfgDrill);
        var salesJsonDrill = gpHeadCfgDrill?.ItemGroupIdsJson;
        var expInc = DeserializeGuids(salesJsonDrill);
        var excJsonDrill = gpHeadCfgDrill?.ExcludedItemGroupIdsJson;
        var expExc = DeserializeGuids(excJsonDrill);
        // A requested item group is appended to the include list unless it is empty or already
        // there.
        if (request.ItemGroupId.HasValue && request.ItemGroupId.Value != Guid.Empty && !expInc.Contains(request.ItemGroupId.Value))
            expInc.Add(request.ItemGroupId.Value);

        HashSet<Guid>? salesAllowedStockItemIds = null;
        // Stock groups and items are read only when at least one include or exclude id exists.
        if (expInc.Count > 0 || expExc.Count > 0)
        {
            var stockGroups = await _db.StockItemGroups.AsNoTracking()
                .Where(g => g.CompanyId == request.CompanyId)
                .ToListAsync(cancellationToken);
            var stockItems = await _db.StockItems.AsNoTracking()
                .Where(s => s.CompanyId == request.CompanyId)
                .ToDictionaryAsync(s => s.Id, cancellationToken);
            // Each included or excluded group id is widened to that group plus all of its
            // descendants.
            var inclusiveTree = new HashSet<Guid>();
            foreach (var gid in expInc)
                foreach (var id in GroupHierarchyHelper.StockGroupAndDescendants(stockGroups, gid))
                    inclusiveTree.Add(id);
            var exclusiveTree = new HashSet<Guid>();
            foreach (var gid in expExc)
                foreach (var id in GroupHierarchyHelper.StockGroupAndDescendants(stockGroups, gid))
                    exclusiveTree.Add(id);
            // With includes, an item qualifies only if its group is in the include tree and not in
            // the exclude tree, so items with no group drop out. With only excludes, every item
            // outside the exclude tree qualifies, ungrouped items too. If both trees are empty the
            // set stays null and nothing is filtered.
            if (inclusiveTree.Count > 0)
                salesAllowedStockItemIds = stockItems.Values
                    .Where(s => s.ItemGroupId.HasValue
                                && inclusiveTree.Contains(s.ItemGroupId.Value)
                                && !exclusiveTree.Contains(s.ItemGroupId.Value))
                    .Select(s => s.Id)
                    .ToHashSet();
            else if (exclusiveTree.Count > 0)
                salesAllowedStockItemIds = stockItems.Values
                    .Where(s => !s.ItemGroupId.HasValue || !exclusiveTree.Contains(s.ItemGroupId.Value))
                    .Select(s => s.Id)
                    .ToHashSet();
        }

        // Posted vouchers dated FromDate through ToDate inclusive. AsSplitQuery loads the two
        // collections in separate SQL queries. Ledger lines are limited to the scope, but item
        // lines are loaded in full because the sales ratio below needs their whole value.
        var vouchers = await _db.Vouchers.AsNoTracking().AsSplitQuery()
            .Where(v => v.CompanyId == request.CompanyId &&
                        v.Status == VoucherStatus.Posted &&
                        v.VoucherDate >= request.FromDate && v.VoucherDate <= request.ToDate &&
                        // Match the P&L calculator: skip non-postable vouchers (memorandum, budget).
                        (int)v.VoucherType.Category != (int)VoucherCategory.Memorandum)
            .Select(v => new
            {
                v.Id,
                v.VoucherType.Category,
                v.BuyerName,
                v.Narration,
                Lines = v.Lines.Where(l => matchedLedgerIds.Contains(l.LedgerId))
                    .Select(l => new { l.LedgerId, l.Side, l.Amount })
                    .ToList(),
                ItemLines = v.ItemLines.Select(il => new { il.StockItemId, il.Quantity, il.Amount }).ToList()
            })
            .ToListAsync(cancellationToken);

        // Sales drill-downs keep only vouchers with items in the allowed stock groups; Primary Sales also drops
        // branch transfers (mirrors the P&L engine).
        var isSalesDrillDown = request.HeadKey == "TotalSales" || request.HeadKey == "PrimarySales";
        // Other heads keep every voucher. Primary Sales drops vouchers whose buyer name contains
        // "branch" or whose narration contains "branch transfer". When an item filter exists, a
        // sales voucher needs at least one allowed item, so vouchers with no item lines drop out.
        vouchers = vouchers.Where(v =>
        {
            if (isSalesDrillDown)
            {
                if (request.HeadKey == "PrimarySales"
                    && ((v.BuyerName?.Contains("branch", StringComparison.OrdinalIgnoreCase) ?? false)
                        || (v.Narration?.Contains("branch transfer", StringComparison.OrdinalIgnoreCase) ?? false)))
                    return false;

                if (salesAllowedStockItemIds != null)
                    return v.ItemLines.Any(il => salesAllowedStockItemIds.Contains(il.StockItemId));
            }
            return true;
        }).ToList();

        // Scale Sales voucher lines by the share of their item value that falls in the allowed groups.
        var voucherLines = vouchers.SelectMany(v =>
        {
            // Example: allowed items worth 600 and other items worth 400 give a ratio of 0.6, so a
            // 1,180.00 sales line counts as 708.00. A zero or negative item total leaves the ratio
            // at 1.
            var itemRatio = 1m;
            if (isSalesDrillDown && salesAllowedStockItemIds != null && v.ItemLines.Count > 0)
            {
                var allowed = v.ItemLines.Where(il => salesAllowedStockItemIds.Contains(il.StockItemId)).Sum(il => il.Amount);
                var total = v.ItemLines.Sum(il => il.Amount);
                itemRatio = total > 0 ? allowed / total : 1m;
            }
            return v.Lines.Select(l => new
            {
                l.LedgerId,
                l.Side,
                Amount = Math.Round(l.Amount * itemRatio, 2, MidpointRounding.AwayFromZero),
                v.Id
            });
        }).ToList();

        // Income heads show credit minus debit, expense heads debit minus credit.
        var isIncomeHead = request.HeadKey == "TotalSales" || request.HeadKey == "PrimarySales" || request.HeadKey == "OtherIncome";

        // For income heads every ledger counts as income. Otherwise a ledger counts when its group
        // has Income nature or a name containing "sales" or "income", or when its own name
        // contains "sales" or "revenue".
        bool IsIncomeOrSalesLedger(Ledger l)
        {
            if (isIncomeHead)
                return true;
            if (l.AccountGroup?.Nature == GroupNature.Income)
                return true;
            if (l.AccountGroup != null &&
                (l.AccountGroup.Name.Contains("sales", StringComparison.OrdinalIgnoreCase) ||
                 l.AccountGroup.Name.Contains("income", StringComparison.OrdinalIgnoreCase)))
                return true;
            return l.Name.Contains("sales", StringComparison.OrdinalIgnoreCase) ||
                   l.Name.Contains("revenue", StringComparison.OrdinalIgnoreCase);
        }

        var rows = scope.Select(l =>
        {
            // Sums the already-scaled voucher lines of this ledger by side; a ledger with no lines
            // gets zero debit and credit.
            var lines = voucherLines.Where(x => x.LedgerId == l.Id).ToList();
            var debit = lines.Where(x => x.Side == BalanceType.Debit).Sum(x => x.Amount);
            var credit = lines.Where(x => x.Side == BalanceType.Credit).Sum(x => x.Amount);
            // Counts distinct vouchers, so a voucher with several lines on one ledger counts once.
            var vouchersCount = lines.Select(x => x.Id).Distinct().Count();

            decimal displayNet;
            if (request.HeadKey == "RepaymentPaid" || request.HeadKey == "IncomeTaxPaid")
            {
                // Repayment and tax heads show only the amount paid out, the debits; credits are
                // ignored.
                displayNet = debit;
            }
            else if (request.HeadKey == "NetEffect"
                     && l.AccountGroup?.Nature != GroupNature.Income && l.AccountGroup?.Nature != GroupNature.Expenses)
            {
                // NetEffect ledgers outside Income and Expenses, such as repayments and tax, show
                // their debits as negatives so they reduce the net effect.
                displayNet = -debit;
            }
            else if (request.HeadKey == "GrossProfit" || request.HeadKey == "GpMcValue" || request.HeadKey == "GpPercent" || request.HeadKey == "TotalGpPercent" ||
                     request.HeadKey == "NpPercent" || request.HeadKey == "NetProfit" || request.HeadKey == "NetEffect")
            {
                // Income ledgers add credit minus debit and all others subtract debit minus
                // credit, so the rows sum to profit. Example: sales credit 1,000 and purchase
                // debit 700 give 1,000 + (-700) = 300.
                displayNet = IsIncomeOrSalesLedger(l) ? credit - debit : -(debit - credit);
            }
            else if (request.HeadKey == "ExclusiveCost")
            {
                // Reverse of the profit signing: costs show as positive, and income-type ledgers
                // reduce the cost.
                displayNet = IsIncomeOrSalesLedger(l) ? -(credit - debit) : (debit - credit);
            }
            else if (isIncomeHead)
            {
                displayNet = credit - debit;
            }
            else
            {
                displayNet = debit - credit;
            }

            return new GpPlDrillDownLedgerDto(
                LedgerId: l.Id,
                LedgerName: l.Name,
                GroupName: l.AccountGroup?.Name ?? "(none)",
                OpeningBalance: l.OpeningBalance,
                Debit: debit,
                Credit: credit,
                Net: Math.Round(displayNet, 2, MidpointRounding.AwayFromZero),
                VouchersCount: vouchersCount);
        }).ToList();

        // Ledgers with no movement and a zero opening balance are hidden, unless every row is like
        // that, in which case all rows are shown rather than an empty list.
        var visibleLedgers = rows.Where(d => d.Debit != 0 || d.Credit != 0 || d.OpeningBalance != 0).ToList();
        var orderedLedgers = (visibleLedgers.Count > 0 ? visibleLedgers : rows)
            .OrderByDescending(d => Math.Abs(d.Net)).ToList();

        var groupsById = drillGroups.ToDictionary(g => g.Id);
        var ledgersById = scope.ToDictionary(l => l.Id);
        // Rows are grouped by the ledger's account group; an unknown ledger gets Guid.Empty and
        // the name "(Uncategorized)". The parent name looks up only the immediate parent.
        var groups = orderedLedgers
            .GroupBy(dl => ledgersById.TryGetValue(dl.LedgerId, out var l) ? l.AccountGroupId : Guid.Empty)
            .Select(g =>
            {
                var gid = g.Key;
                var grp = groupsById.GetValueOrDefault(gid);
                var gn = grp?.Name ?? "(Uncategorized)";
                string? parent = null;
                if (grp?.ParentGroupId != null && groupsById.TryGetValue(grp.ParentGroupId.Value, out var parentGrp))
                    parent = parentGrp.Name;
                var inner = g.ToList();
                var sumD = inner.Sum(x => x.Debit);
                var sumC = inner.Sum(x => x.Credit);
                var sumN = inner.Sum(x => x.Net);
                // Voucher counts are summed per ledger, so a voucher touching two ledgers in one
                // group counts twice here.
                var vc = inner.Sum(x => x.VouchersCount);
                return new GpPlDrillDownGroupDto(
                    GroupId: gid,
                    GroupName: gn,
                    ParentGroupName: parent,
                    Net: Math.Round(sumN, 2, MidpointRounding.AwayFromZero),
                    Debit: Math.Round(sumD, 2, MidpointRounding.AwayFromZero),
                    Credit: Math.Round(sumC, 2, MidpointRounding.AwayFromZero),
                    LedgersCount: inner.Count,
                    VouchersCount: vc,
                    Ledgers: inner);
            })
            .OrderByDescending(g => Math.Abs(g.Net))
            .ToList();

        // The total adds the already-rounded ledger nets, so it can differ by a cent from the sum
        // of the rounded group nets.
        var total = orderedLedgers.Sum(d => d.Net);
        var periodLabel = request.PeriodLabel ?? $"{request.FromDate:MMM yyyy}";
        // The first column label is FromDate as "MMM-yy"; the second is PeriodLabel or, without
        // one, FromDate as "MMM yyyy".
        return new GpPlDrillDownDto(request.HeadKey, headName,
            request.FromDate.ToString("MMM-yy"), periodLabel,
            request.FromDate, request.ToDate, Math.Round(total, 2, MidpointRounding.AwayFromZero), orderedLedgers, groups);
    }

    /// <summary>
    /// Returns an empty list for blank input, a JSON null, or text that fails to parse as a list of
    /// Guids. The list is always new, so the caller can Add to it.
    /// </summary>
    private static List<Guid> DeserializeGuids(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new List<Guid>();
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<Guid>>(json) ?? new List<Guid>();
        }
        catch
        {
            return new List<Guid>();
        }
    }
}
