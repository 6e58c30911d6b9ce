/*
 * Builds the detailed dashboard for one company from its vouchers, ledgers, account groups and
 * stock items. Account groups are classified by name into customer, supplier, cash and bank scopes
 * by walking up parent links, and the ledgers under each scope drive balances and rankings. A
 * reference date, taken from the request or from the latest voucher, fixes eight periods. Their
 * sales, purchases, units and cost of goods sold are accumulated from posted vouchers loaded from
 * the earliest period start. Closing ledger balances feed the KPIs and the receivable and payable
 * lists, while further queries rank customers, suppliers, moving items and recent vouchers and
 * build a monthly trend for the current financial year.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Computes the detailed-dashboard payload: sales / purchase metrics per period
/// (today, yesterday, this and last week, this and last month, this and last
/// financial year), top customers and suppliers, receivables, payables,
/// top moving stock items and the most recent vouchers.
/// </summary>
public class GetDetailedDashboardSummaryQueryHandler
    : IRequestHandler<GetDetailedDashboardSummaryQuery, DetailedDashboardSummaryDto>
{
    /// <summary>
    /// Database context used by every query in Handle and passed on to StockValuationCalculator.
    /// </summary>
    private readonly IApplicationDbContext _db;

    /// <summary>
    /// Categories whose vouchers count toward the customer rankings. The array is used inside a
    /// LINQ-to-Entities predicate, where EF Core turns Contains on it into an IN list.
    /// </summary>
    private static readonly VoucherCategory[] SalesCategoriesForTopCustomers = [
        VoucherCategory.Sales,
        VoucherCategory.CreditNote,
        VoucherCategory.PosInvoice,
    ];

    public GetDetailedDashboardSummaryQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns the (start, end) range of the financial year containing referenceDate.
    /// For previous year (isPreviousYear=true) shifts back one year.
    /// </summary>
    private static (DateOnly Start, DateOnly End) GetFinancialYearRange(
        DateOnly referenceDate, DateOnly companyFyStart, bool isPreviousYear)
    {
        // A custom start is honoured only when it falls on the first of a month; any other day
        // falls back to April. A 1 January setting gives month 1, a 15 July setting gives April,
        // and the year part of the setting is ignored.
        int fyMonth = companyFyStart.Month != 4 && companyFyStart.Day == 1
            ? companyFyStart.Month : 4;
        int fyDay = 1;

        // A reference date before the start month belongs to the year that began in the previous
        // calendar year. With an April start, a February reference gives a start year one less
        // than its own, while a May reference keeps its own year.
        int yearStart = referenceDate.Month >= fyMonth
            ? referenceDate.Year : referenceDate.Year - 1;

        // The previous year is the current one moved back a year, so both calls agree on the start
        // month.
        if (isPreviousYear)
            yearStart -= 1;

        var start = new DateOnly(yearStart, fyMonth, fyDay);
        // The current year ends at the reference date itself, making it year to date. The previous
        // year runs to the day before its anniversary, for example 1 April to 31 March of the next
        // year.
        var end = isPreviousYear ? start.AddYears(1).AddDays(-1) : referenceDate;

        return (start, end);
    }

    /// <summary>
    /// Gross profit and margin come from the unrounded totals, and each figure is rounded to two
    /// places afterwards. Sales of 1000 with cost 750 give profit 250 and margin 25.00. Zero sales
    /// yield a margin of 0 instead of a division by zero, and net negative sales from credit notes
    /// can give negative figures.
    /// </summary>
    private static PeriodMetricsDto ToPeriodMetrics(PeriodAccumulator acc)
    {
        var grossProfit = acc.Sales - acc.Cogs;
        var marginPercent = acc.Sales != 0m
            ? Math.Round(grossProfit / acc.Sales * 100m, 2, MidpointRounding.AwayFromZero)
            : 0m;

        return new PeriodMetricsDto(
            Math.Round(acc.Sales, 2, MidpointRounding.AwayFromZero),
            Math.Round(acc.Purchase, 2, MidpointRounding.AwayFromZero),
            Math.Round(grossProfit, 2, MidpointRounding.AwayFromZero),
            marginPercent,
            Math.Round(acc.SalesUnits, 2, MidpointRounding.AwayFromZero),
            Math.Round(acc.PurchaseUnits, 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// The order of steps matters. Group scopes and ledger sets must exist before balances and
    /// rankings, and the reference date must exist before the period ranges. The accumulators must
    /// be filled before periodMetrics is read by the executive summary and the KPIs. Each ranked
    /// list and the recent-voucher list takes at most request.Top entries.
    /// </summary>
    public async Task<DetailedDashboardSummaryDto> Handle(
        GetDetailedDashboardSummaryQuery request,
        CancellationToken cancellationToken)
    {
        // FirstAsync throws when the company does not exist, so an unknown id fails the request
        // instead of returning an empty dashboard. Groups and ledgers are loaded fully into memory
        // because the classification below walks parent links in C#.
        var company = await _db.Companies.FirstAsync(c => c.Id == request.CompanyId, cancellationToken);
        var groups = await _db.AccountGroups.AsNoTracking().Where(g => g.CompanyId == request.CompanyId).ToListAsync(cancellationToken);
        var ledgers = await _db.Ledgers.AsNoTracking().Where(l => l.CompanyId == request.CompanyId).ToListAsync(cancellationToken);

        // Customers: a group named "Sundry Debtors" / "Customer", or any group below one.
        var groupMap = groups.ToDictionary(g => g.Id);
        // Climbs from the group through its parents and reports whether the group or any ancestor
        // has a debtor or customer name. The seen set stops the walk if parent links form a cycle.
        // A parent id missing from groupMap leaves g null, which also ends the loop. The word
        // boundaries mean "Sundry Debtor" and "sundry  debtors" match, but "Customers" does not.
        bool IsUnderSalesGroup(AccountGroup group)
        {
            var g = group;
            var seen = new HashSet<Guid>();
            while (g is not null && seen.Add(g.Id))
            {
                var name = g.Name ?? "";
                if (Regex.IsMatch(name, @"\bSundry\s+Debtors?\b", RegexOptions.IgnoreCase) ||
                    Regex.IsMatch(name, @"\bCustomer\b", RegexOptions.IgnoreCase))
                    return true;
                if (g.ParentGroupId is null) break;
                groupMap.TryGetValue(g.ParentGroupId.Value, out g);
            }
            return false;
        }

        // Suppliers: "Sundry Creditors" / "Supplier"
        bool IsUnderPurchaseGroup(AccountGroup group)
        {
            var g = group;
            var seen = new HashSet<Guid>();
            // This is the same climb as IsUnderSalesGroup with creditor and supplier patterns.
            // "Suppliers" does not match because of the trailing word boundary. A group can fall
            // in both scopes if its chain contains both kinds of name.
            while (g is not null && seen.Add(g.Id))
            {
                var name = g.Name ?? "";
                if (Regex.IsMatch(name, @"\bSundry\s+Creditors?\b", RegexOptions.IgnoreCase) ||
                    Regex.IsMatch(name, @"\bSupplier\b", RegexOptions.IgnoreCase))
                    return true;
                if (g.ParentGroupId is null) break;
                groupMap.TryGetValue(g.ParentGroupId.Value, out g);
            }
            return false;
        }

        // Cash: any group named "Cash"
        bool IsUnderCashGroup(AccountGroup group)
        {
            var g = group;
            var seen = new HashSet<Guid>();
            // Matches "Cash" as a whole word anywhere up the chain, so "Cash-in-Hand" qualifies
            // but "Cashier" does not.
            while (g is not null && seen.Add(g.Id))
            {
                if (Regex.IsMatch(g.Name ?? "", @"\bCash\b", RegexOptions.IgnoreCase))
                    return true;
                if (g.ParentGroupId is null) break;
                groupMap.TryGetValue(g.ParentGroupId.Value, out g);
            }
            return false;
        }

        // Bank: any group named "Bank"
        bool IsUnderBankGroup(AccountGroup group)
        {
            var g = group;
            var seen = new HashSet<Guid>();
            // The same whole-word test for "Bank", so "Bank Accounts" qualifies but "Banking" does
            // not.
            while (g is not null && seen.Add(g.Id))
            {
                if (Regex.IsMatch(g.Name ?? "", @"\bBank\b", RegexOptions.IgnoreCase))
                    return true;
                if (g.ParentGroupId is null) break;
                groupMap.TryGetValue(g.ParentGroupId.Value, out g);
            }
            return false;
        }

        // Ledgers whose account group falls within the given scope.
        HashSet<Guid> LedgerIdsUnder(Func<AccountGroup, bool> isInScope)
        {
            // The predicate runs once per group, and each call walks that group's own ancestor
            // chain. Ledgers are then matched by their direct AccountGroupId, so a ledger is in
            // scope when its group or any ancestor matches.
            var scopeIds = groups.Where(isInScope).Select(g => g.Id).ToHashSet();
            return ledgers.Where(l => scopeIds.Contains(l.AccountGroupId)).Select(l => l.Id).ToHashSet();
        }

        // These sets decide which ledgers count as customers, suppliers, cash and bank for the
        // balances, the rankings and the KPI counts.
        var topCustomersLedgerIds = LedgerIdsUnder(IsUnderSalesGroup);
        var topSuppliersLedgerIds = LedgerIdsUnder(IsUnderPurchaseGroup);
        var cashLedgerIds = LedgerIdsUnder(IsUnderCashGroup);
        var bankLedgerIds = LedgerIdsUnder(IsUnderBankGroup);

        // Name lookups for the ranked lists. A ledger id that is missing here shows the
        // placeholder name instead.
        var topCustomersLedgerMap = ledgers.Where(l => topCustomersLedgerIds.Contains(l.Id))
            .ToDictionary(l => l.Id, l => l.Name);
        var topSuppliersLedgerMap = ledgers.Where(l => topSuppliersLedgerIds.Contains(l.Id))
            .ToDictionary(l => l.Id, l => l.Name);

        // A Top of zero leaves every ranked list and the recent list empty.
        var topCount = request.Top;

        // Reference date: the requested date, else latest voucher activity, falling back to the current UTC date.
        var today = request.AsOfDate ?? (await _db.Vouchers
            .Where(v => !v.IsDeleted && v.CompanyId == request.CompanyId)
            .MaxAsync(v => (DateTimeOffset?)v.CreatedAtUtc, cancellationToken) is { } dbNow
            ? DateOnly.FromDateTime(dbNow.DateTime)
            : DateOnly.FromDateTime(DateTime.UtcNow));

        // An unset (default) financial-year start falls back to 1 April of the reference year.
        // GetFinancialYearRange reads only the month and day, so the year chosen here does not
        // affect the result.
        var fyStartSetting = company.CurrentFinancialYearFrom != default ? company.CurrentFinancialYearFrom : new(today.Year, 4, 1);
        var (currentFyStart, currentFyEnd) = GetFinancialYearRange(today, fyStartSetting, isPreviousYear: false);
        var (prevFyStart, prevFyEnd) = GetFinancialYearRange(today, fyStartSetting, isPreviousYear: true);

        var thisFinYearRange = (currentFyStart, currentFyEnd);
        var lastFinYearRange = (prevFyStart, prevFyEnd);
        // The month-to-date range starts on the first of the reference month and ends at the
        // reference date.
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        var thisMonthRange = (monthStart, today);
        // Last month runs from the first of the previous month to the day before this month's
        // first. AddMonths and AddDays keep this correct across year ends and short months.
        var lastMonthRange = (monthStart.AddMonths(-1), monthStart.AddDays(-1));
        // Weeks start on Monday. DayOfWeek numbers Sunday as 0, so adding 6 and taking the
        // remainder by 7 gives the days since Monday. A Wednesday (3) steps back 2 days, and a
        // Sunday (0) steps back 6.
        var weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        var thisWeekRange = (weekStart, today);
        var lastWeekRange = (weekStart.AddDays(-7), weekStart.AddDays(-1));

        // Periods: today, yesterday, this week, last week, this month, last month, this FY, last FY.
        var periodRanges = new (DateOnly From, DateOnly To)[]
        {
            (today, today),
            (today.AddDays(-1), today.AddDays(-1)),
            thisWeekRange,
            lastWeekRange,
            thisMonthRange,
            lastMonthRange,
            thisFinYearRange,
            lastFinYearRange,
        };
        // The earliest start is the previous financial year's start, since it lies at least a year
        // before the reference date. It bounds both voucher queries, so one load serves every
        // period.
        var minPeriodDate = periodRanges.Min(r => r.From);

        // There is one accumulator per period, at the same index as periodRanges. The later
        // lookups of periodMetrics by index 0 to 7 rely on this fixed order.
        var accumulators = periodRanges.Select(_ => new PeriodAccumulator()).ToArray();

        // ---- Stock items and their fallback cost (opening rate, else purchase rate) ----
        var stockItems = await _db.StockItems.AsNoTracking()
            .Where(s => s.IsActive && s.CompanyId == request.CompanyId)
            .Select(s => new
            {
                s.Id,
                s.Name,
                s.ItemGroupId,
                s.OpeningStockQty,
                s.OpeningStockRate,
                s.PurchaseRate,
                CostRate = s.OpeningStockRate > 0 ? s.OpeningStockRate : s.PurchaseRate,
            })
            .ToListAsync(cancellationToken);
        // The fallback cost per active item is the opening rate when positive, otherwise the
        // purchase rate. Inactive items are absent here, so CostAt returns 0 for them when no
        // voucher-date cost exists.
        var stockCostMap = stockItems.ToDictionary(s => s.Id, s => s.CostRate);

        // Optional item-group restriction: only items under the "Sales" stock group.
        var itemGroups = await _db.StockItemGroups.AsNoTracking()
            .Where(g => !g.IsDeleted && g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);
        // Only the first group named "Sales", ignoring case, is used. Without one, matrixItemIds
        // stays null and no item restriction applies.
        Guid? salesPeriodMatrixItemGroupId = itemGroups
            .FirstOrDefault(g => string.Equals(g.Name, "Sales", StringComparison.OrdinalIgnoreCase))?.Id;
        HashSet<Guid>? matrixItemIds = null;
        if (salesPeriodMatrixItemGroupId.HasValue)
        {
            // The set holds just that one group's id, so items in its subgroups are not included.
            var itemGroupIds = itemGroups
                .Where(g => g.Id == salesPeriodMatrixItemGroupId.Value)
                .Select(g => g.Id)
                .ToHashSet();
            matrixItemIds = stockItems
                .Where(s => s.ItemGroupId.HasValue && itemGroupIds.Contains(s.ItemGroupId.Value))
                .Select(s => s.Id)
                .ToHashSet();
        }
        // Top-moving items are limited to the Sales group's items when that group exists, and
        // otherwise to all active items.
        var topMovingAllowedItemIds = matrixItemIds ?? stockItems.Select(s => s.Id).ToHashSet();

        // ---- Voucher totals per voucher ---------------------------------
        var postedVouchers = _db.Vouchers.AsNoTracking()
            .Where(v => !v.IsDeleted && v.CompanyId == request.CompanyId && v.Status == VoucherStatus.Posted);
        // postedVouchers is a query that has not run yet and is reused below; each await runs its
        // own SQL. Here each voucher becomes one row with its debit and credit line totals, from
        // the earliest period start onward. Vouchers dated after the reference date are loaded too
        // but fall outside every period.
        var voucherSummaries = await postedVouchers
            .Where(v => v.VoucherDate >= minPeriodDate)
            .Select(v => new
            {
                VoucherId = v.Id,
                v.VoucherDate,
                v.VoucherType.Category,
                DebitAmount = v.Lines.Where(e => e.Side == BalanceType.Debit).Sum(e => e.Amount),
                CreditAmount = v.Lines.Where(e => e.Side == BalanceType.Credit).Sum(e => e.Amount),
            })
            .ToListAsync(cancellationToken);

        // ---- Inventory quantity + value per voucher line ----------------
        var itemSummaries = await postedVouchers
            .Where(v => v.VoucherDate >= minPeriodDate)
            .SelectMany(v => v.ItemLines, (v, i) => new
            {
                VoucherId = v.Id,
                v.VoucherDate,
                v.VoucherType.Category,
                i.StockItemId,
                i.Quantity,
                i.Amount,
            })
            .ToListAsync(cancellationToken);

        // ---- Cost-at-voucher-date ----------------------------------------
        var stockSeeds = stockItems
            .Select(si => new StockValuationCalculator.StockCostSeed(si.Id, si.OpeningStockQty, si.OpeningStockRate, si.PurchaseRate))
            .ToList();
        // Holds the sale, credit-note and POS vouchers that carry item lines. They are collected
        // before the Sales-group filter, so cost rates are fetched for all their items.
        var saleVoucherIds = itemSummaries
            .Where(i => i.Category == VoucherCategory.Sales || i.Category == VoucherCategory.CreditNote || i.Category == VoucherCategory.PosInvoice)
            .Select(i => i.VoucherId).ToHashSet();
        // Holds cost rates per stock item and voucher, which CostAt reads with an (item, voucher)
        // key. The calculator is given the active items' opening quantities and rates as seeds.
        var costAtVoucher = await StockValuationCalculator.GetCostRatesAtVouchersAsync(
            _db, request.CompanyId, stockSeeds, saleVoucherIds, cancellationToken);

        // From here on, itemSummaries covers only Sales-group items when that group exists. This
        // also limits units, cost of goods sold and itemTotalByVoucher.
        if (matrixItemIds is not null)
            itemSummaries = itemSummaries.Where(s => matrixItemIds.Contains(s.StockItemId)).ToList();

        // The sum of item-line amounts per voucher, used as a third candidate for the voucher's
        // value.
        var itemTotalByVoucher = itemSummaries.GroupBy(s => s.VoucherId).ToDictionary(g => g.Key, g => g.Sum(i => i.Amount));

        // Cost at the voucher, falling back to the item's current cost.
        decimal CostAt(Guid voucherId, Guid stockItemId)
        {
            // A missing or non-positive rate falls back to the item's current cost, and an item
            // that is not among the active items yields 0. For example, a stored rate of 0 for an
            // item with no positive opening rate and a purchase rate of 40 returns 40.
            if (!costAtVoucher.TryGetValue((stockItemId, voucherId), out var cost) || !(cost > 0m))
                return stockCostMap.GetValueOrDefault(stockItemId, 0m);
            return cost;
        }

        void AddRange(int firstIndex, int lastIndex, DateOnly date, decimal dSales, decimal dPurchase, decimal dSalesUnits, decimal dPurchaseUnits, decimal dCogs)
        {
            // Each period is checked on its own, so one voucher dated today adds to today, this
            // week, this month and this financial year at once.
            for (var i = firstIndex; i <= lastIndex; i++)
            {
                var (from, to) = periodRanges[i];
                if (date < from || date > to) continue;
                // PeriodAccumulator is a class, so acc refers to the array element itself and the
                // += updates persist; a struct here would update a copy.
                var acc = accumulators[i];
                acc.Sales += dSales; acc.Purchase += dPurchase;
                acc.SalesUnits += dSalesUnits; acc.PurchaseUnits += dPurchaseUnits; acc.Cogs += dCogs;
            }
        }

        void Add(DateOnly date, decimal dSales, decimal dPurchase, decimal dSalesUnits, decimal dPurchaseUnits, decimal dCogs)
            => AddRange(0, 7, date, dSales, dPurchase, dSalesUnits, dPurchaseUnits, dCogs);

        // Values from voucher totals (the larger of debit, credit and item total);
        // units and cost of goods sold from the item lines.
        void AccumulateRange(int firstIndex, int lastIndex)
        {
            foreach (var vd in voucherSummaries)
            {
                // A voucher's value is the largest of its debit total, credit total and item
                // total. Debits of 1180, credits of 1180 and items of 1000 give 1180. A voucher
                // with item lines but no ledger lines still counts its item total.
                var amount = Math.Max(Math.Max(vd.DebitAmount, vd.CreditAmount),
                    itemTotalByVoucher.GetValueOrDefault(vd.VoucherId, 0m));
                // Credit notes subtract from sales and debit notes subtract from purchases.
                // Vouchers in any other category add nothing.
                if (vd.Category == VoucherCategory.Sales || vd.Category == VoucherCategory.PosInvoice)
                    AddRange(firstIndex, lastIndex, vd.VoucherDate, amount, 0m, 0m, 0m, 0m);
                else if (vd.Category == VoucherCategory.CreditNote)
                    AddRange(firstIndex, lastIndex, vd.VoucherDate, -amount, 0m, 0m, 0m, 0m);
                else if (vd.Category == VoucherCategory.Purchase)
                    AddRange(firstIndex, lastIndex, vd.VoucherDate, 0m, amount, 0m, 0m, 0m);
                else if (vd.Category == VoucherCategory.DebitNote)
                    AddRange(firstIndex, lastIndex, vd.VoucherDate, 0m, -amount, 0m, 0m, 0m);
            }

            // Units and cost of goods sold come from the item lines. Selling 5 units at a cost
            // rate of 20 adds 5 units and 100 to COGS, and a credit note reverses both. Purchases
            // add units but no cost.
            foreach (var iv in itemSummaries)
            {
                var costRate = CostAt(iv.VoucherId, iv.StockItemId);
                if (iv.Category == VoucherCategory.Sales || iv.Category == VoucherCategory.PosInvoice)
                    AddRange(firstIndex, lastIndex, iv.VoucherDate, 0m, 0m, iv.Quantity, 0m, iv.Quantity * costRate);
                else if (iv.Category == VoucherCategory.CreditNote)
                    AddRange(firstIndex, lastIndex, iv.VoucherDate, 0m, 0m, -iv.Quantity, 0m, -(iv.Quantity * costRate));
                else if (iv.Category == VoucherCategory.Purchase)
                    AddRange(firstIndex, lastIndex, iv.VoucherDate, 0m, 0m, 0m, iv.Quantity, 0m);
                else if (iv.Category == VoucherCategory.DebitNote)
                    AddRange(firstIndex, lastIndex, iv.VoucherDate, 0m, 0m, 0m, -iv.Quantity, 0m);
            }
        }

        // All eight periods are filled in one pass over the loaded rows.
        AccumulateRange(0, periodRanges.Length - 1);

        // The metrics keep the period order, from index 0 for today through index 7 for the last
        // financial year.
        var periodMetrics = accumulators.Select(ToPeriodMetrics).ToList();

        // ---- Closing balance (debit minus credit) per ledger --------------
        var ledgerBalances = await postedVouchers
            .SelectMany(v => v.Lines)
            .GroupBy(e => e.LedgerId)
            .Select(g => new
            {
                LedgerId = g.Key,
                Debit = g.Sum(e => e.Side == BalanceType.Debit ? e.Amount : 0m),
                Credit = g.Sum(e => e.Side == BalanceType.Credit ? e.Amount : 0m),
            })
            .ToListAsync(cancellationToken);

        // Every ledger starts at its opening balance (debit plus, credit minus), so a ledger with no
        // entries still has a balance. Entries for ledgers missing from the list are added as new keys.
        var closingNetDebitByLedger = ledgers.ToDictionary(l => l.Id, l => l.OpeningBalanceType == BalanceType.Debit ? l.OpeningBalance : -l.OpeningBalance);
        // Balances are built from all posted vouchers with no date limit, so they include activity
        // after the reference date. A positive value is a net debit: an opening credit of 1000
        // plus 300 of debit entries gives -700.
        foreach (var b in ledgerBalances)
            closingNetDebitByLedger[b.LedgerId] = closingNetDebitByLedger.GetValueOrDefault(b.LedgerId) + b.Debit - b.Credit;

        // ---- Executive totals -------------------------------------------
        var cashBalance = cashLedgerIds.Sum(id => closingNetDebitByLedger.GetValueOrDefault(id, 0m));
        var bankBalance = bankLedgerIds.Sum(id => closingNetDebitByLedger.GetValueOrDefault(id, 0m));
        // Receivables add only debit balances and payables add only credit balances. A customer
        // owing 500 and another in credit by 200 therefore give receivables of 500, not 300.
        var totalReceivables = topCustomersLedgerIds.Sum(id => Math.Max(closingNetDebitByLedger.GetValueOrDefault(id, 0m), 0m));
        var totalPayables = topSuppliersLedgerIds.Sum(id => Math.Max(-closingNetDebitByLedger.GetValueOrDefault(id, 0m), 0m));

        // The stock value is taken as of the reference date, and the second element of the
        // returned tuple is discarded.
        var (closingStockValue, _) = await StockValuationCalculator.ComputeTotalAsync(_db, request.CompanyId, today, cancellationToken);

        // This is the generation time, which is separate from the reference date that fixes the
        // periods.
        var dataAsOn = DateTime.UtcNow;
        var executive = new ExecutiveDashboardSummaryDto(
            company.Name, dataAsOn,
            periodMetrics[0], periodMetrics[1], periodMetrics[2], periodMetrics[3],
            periodMetrics[4], periodMetrics[5], periodMetrics[6], periodMetrics[7]);
        // Uses the already rounded sales for this month (index 4), this financial year (index 6)
        // and today (index 0). It also adds a combined figure of cash, bank, receivables and stock
        // less payables, computed from unrounded values. The three counts are of customer ledgers,
        // supplier ledgers and active stock items.
        var kpis = new DashboardKpisDto(
            Math.Round(cashBalance, 2, MidpointRounding.AwayFromZero),
            Math.Round(bankBalance, 2, MidpointRounding.AwayFromZero),
            Math.Round(totalReceivables, 2, MidpointRounding.AwayFromZero),
            Math.Round(totalPayables, 2, MidpointRounding.AwayFromZero),
            periodMetrics[4].Sales,
            periodMetrics[6].Sales,
            periodMetrics[0].Sales,
            Math.Round(closingStockValue, 2, MidpointRounding.AwayFromZero),
            Math.Round(cashBalance + bankBalance + totalReceivables + closingStockValue - totalPayables, 2, MidpointRounding.AwayFromZero),
            topCustomersLedgerIds.Count,
            topSuppliersLedgerIds.Count,
            stockItems.Count);

        // ---- Top customers by net sales (debits less sales-return credits) ----
        List<TopCustomerDto> BuildTopCustomers(IEnumerable<LineDto> lines) =>
            lines.GroupBy(l => l.LedgerId)
                .Select(g =>
                {
                    // Net sales per customer ledger are debits on sales and POS vouchers minus
                    // credits on credit notes. Debits of 1000 and a return credit of 150 give 850.
                    // Ledgers netting zero or less are dropped, and Count is the number of
                    // distinct vouchers.
                    decimal dr = g.Where(x => x.Category != VoucherCategory.CreditNote && x.Side == BalanceType.Debit)
                        .Sum(x => x.Amount);
                    decimal cr = g.Where(x => x.Category == VoucherCategory.CreditNote && x.Side == BalanceType.Credit)
                        .Sum(x => x.Amount);
                    var net = dr - cr;
                    return new TopCustomerDto(
                        LedgerId: g.Key,
                        Name: topCustomersLedgerMap.GetValueOrDefault(g.Key, "(unknown customer)"),
                        Amount: Math.Round(net, 2, MidpointRounding.AwayFromZero),
                        Count: g.Select(l => l.VoucherId).Distinct().Count());
                })
                .Where(c => c.Amount > 0)
                .OrderByDescending(c => c.Amount)
                .Take(topCount)
                .ToList();

        // Lines are filtered in the database to customer ledgers on sales-type vouchers in the
        // current financial year to date. They are then copied into LineDto so both customer
        // rankings can share them.
        var customerLines = (await postedVouchers
            .Where(v => v.VoucherDate >= thisFinYearRange.Item1 && v.VoucherDate <= thisFinYearRange.Item2 &&
                        SalesCategoriesForTopCustomers.Contains(v.VoucherType.Category))
            .SelectMany(v => v.Lines, (v, e) => new { e.LedgerId, e.Side, e.Amount, VoucherId = v.Id, v.VoucherType.Category, v.VoucherDate })
            .Where(e => topCustomersLedgerIds.Contains(e.LedgerId))
            .ToListAsync(cancellationToken))
            .Select(e => new LineDto(e.LedgerId, e.Side, e.Amount, e.VoucherId, e.Category, e.VoucherDate))
            .ToList();

        var topCustomers = BuildTopCustomers(customerLines);
        // This month's ranking uses a subset of the same lines. No upper bound is needed because
        // the year range already ends at the reference date.
        var monthlyTopCustomers = BuildTopCustomers(customerLines.Where(l => l.VoucherDate >= thisMonthRange.Item1));

        // ---- Top suppliers by net purchases (credits less purchase-return debits) ----
        var supplierLines = (await postedVouchers
            .Where(v => v.VoucherDate >= thisFinYearRange.Item1 && v.VoucherDate <= thisFinYearRange.Item2 &&
                        (v.VoucherType.Category == VoucherCategory.Purchase || v.VoucherType.Category == VoucherCategory.DebitNote))
            .SelectMany(v => v.Lines, (v, e) => new { e.LedgerId, e.Side, e.Amount, VoucherId = v.Id, v.VoucherType.Category, v.VoucherDate })
            .Where(e => topSuppliersLedgerIds.Contains(e.LedgerId))
            .ToListAsync(cancellationToken))
            .Select(e => new LineDto(e.LedgerId, e.Side, e.Amount, e.VoucherId, e.Category, e.VoucherDate))
            .ToList();

        // The dashboard shows this month's suppliers, from the financial-year lines.
        var topSuppliers = supplierLines.Where(l => l.VoucherDate >= thisMonthRange.Item1).GroupBy(l => l.LedgerId)
            .Select(g =>
            {
                // Net purchases per supplier are credits on purchase vouchers minus debits on
                // debit notes, over this month only. Suppliers with no positive net are dropped,
                // and the results reuse TopCustomerDto.
                decimal cr = g.Where(x => x.Category != VoucherCategory.DebitNote && x.Side == BalanceType.Credit)
                    .Sum(x => x.Amount);
                decimal dr = g.Where(x => x.Category == VoucherCategory.DebitNote && x.Side == BalanceType.Debit)
                    .Sum(x => x.Amount);
                var net = cr - dr;
                return new TopCustomerDto(
                    LedgerId: g.Key,
                    Name: topSuppliersLedgerMap.GetValueOrDefault(g.Key, "(unknown supplier)"),
                    Amount: Math.Round(net, 2, MidpointRounding.AwayFromZero),
                    Count: g.Select(l => l.VoucherId).Distinct().Count());
            })
            .Where(s => s.Amount > 0)
            .OrderByDescending(s => s.Amount)
            .Take(topCount)
            .ToList();

        // ---- Receivables / Payables from closing balances ----------------
        var topReceivablesLedgerIds = ledgers.Where(l => topCustomersLedgerIds.Contains(l.Id)).Select(l => l.Id).ToHashSet();
        // Uses each customer ledger's closing net debit. Only positive amounts, which are owed to
        // the business, are listed, largest first, with Count fixed at 1.
        var topReceivables = ledgers.Where(l => topReceivablesLedgerIds.Contains(l.Id))
            .Select(l => new TopCustomerDto(
                l.Id, l.Name,
                Math.Round(closingNetDebitByLedger.GetValueOrDefault(l.Id, 0m), 2, MidpointRounding.AwayFromZero),
                1))
            .Where(d => d.Amount > 0)
            .OrderByDescending(d => d.Amount)
            .Take(topCount)
            .ToList();

        var topPayablesLedgerIds = ledgers.Where(l => topSuppliersLedgerIds.Contains(l.Id)).Select(l => l.Id).ToHashSet();
        // Mirrors the receivables: the net debit is negated, so a credit balance of 400 shows as
        // 400 owed to the supplier.
        var topPayables = ledgers.Where(l => topPayablesLedgerIds.Contains(l.Id))
            .Select(l => new TopCustomerDto(
                l.Id, l.Name,
                Math.Round(-closingNetDebitByLedger.GetValueOrDefault(l.Id, 0m), 2, MidpointRounding.AwayFromZero),
                1))
            .Where(d => d.Amount > 0)
            .OrderByDescending(d => d.Amount)
            .Take(topCount)
            .ToList();

        // ---- Inventory: top moving items this month ---------------------
        var topMovingLines = await postedVouchers
            .Where(v => v.VoucherDate >= thisMonthRange.Item1 && v.VoucherDate <= thisMonthRange.Item2 &&
                        (v.VoucherType.Category == VoucherCategory.Sales || v.VoucherType.Category == VoucherCategory.CreditNote || v.VoucherType.Category == VoucherCategory.PosInvoice))
            .SelectMany(v => v.ItemLines, (v, i) => new { i.StockItemId, i.Quantity, i.Amount, v.VoucherType.Category })
            .Where(i => topMovingAllowedItemIds.Contains(i.StockItemId))
            .GroupBy(i => i.StockItemId)
            .Select(g => new
            {
                StockItemId = g.Key,
                QuantitySold = g.Sum(i => i.Category == VoucherCategory.CreditNote ? -i.Quantity : i.Quantity),
                SalesValue = g.Sum(i => i.Category == VoucherCategory.CreditNote ? -i.Amount : i.Amount),
            })
            .OrderByDescending(r => r.QuantitySold)
            .Take(topCount)
            .ToListAsync(cancellationToken);

        // The grouping, sums, ordering and Take above run in the database. Quantity and value are
        // net of credit notes, so returns can push an item down the list or below zero.
        var itemIds = topMovingLines.Select(r => r.StockItemId).ToList();
        // Names and units are fetched only for the ranked items. There is no IsActive filter here,
        // so any ranked id found in the table gets its name.
        var itemInfo = await _db.StockItems.AsNoTracking()
            .Include(s => s.Unit)
            .Where(s => itemIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        var topMovingItems = topMovingLines.Select(r =>
        {
            // TryGetValue leaves item null for ids that are not found, which yields the
            // placeholder name and a null unit symbol.
            itemInfo.TryGetValue(r.StockItemId, out var item);
            return new TopMovingStockItemDto(
                r.StockItemId,
                item?.Name ?? "(unknown item)",
                item?.Unit?.Symbol,
                r.QuantitySold,
                Math.Round(r.SalesValue, 2, MidpointRounding.AwayFromZero),
                0m, 0m);
        }).ToList();

        // ---- Recent vouchers --------------------------------------------
        var recent = await postedVouchers
            .OrderByDescending(v => v.VoucherDate)
            .ThenByDescending(v => v.VoucherNumber)
            .Take(topCount)
            .Select(v => new { v.Id, v.VoucherNumber, v.VoucherDate, TypeName = v.VoucherType.Name, v.VoucherType.Category, v.PartyLedgerId })
            .ToListAsync(cancellationToken);

        // The recent vouchers are the newest posted ones by date, then by voucher number
        // descending. Their ledger lines are loaded in a second query by id.
        var recentIds = recent.Select(v => v.Id).ToList();
        var recentLines = await _db.Vouchers.AsNoTracking()
            .Where(v => recentIds.Contains(v.Id))
            .SelectMany(v => v.Lines, (v, e) => new { VoucherId = v.Id, e.LedgerId, LedgerName = e.Ledger.Name, e.Amount })
            .ToListAsync(cancellationToken);

        // Only customer ledgers resolve a party name directly. A supplier party falls through to
        // the line search below.
        var debtorLedgerMap = ledgers.Where(l => topCustomersLedgerIds.Contains(l.Id)).ToDictionary(l => l.Id, l => l.Name);
        var debtorLedgerIds = topCustomersLedgerIds;
        var creditorLedgerIds = topSuppliersLedgerIds;

        var recentEnriched = recent.Select(v =>
        {
            var vLines = recentLines.Where(l => l.VoucherId == v.Id).ToList();
            // Prefer the voucher's party, then any customer/supplier line, then the largest line.
            string? name = null;
            if (v.PartyLedgerId is { } pid && debtorLedgerMap.TryGetValue(pid, out var d)) name = d;
            // Next, the first line on any customer or supplier ledger names the voucher; failing
            // that, the line with the largest amount does.
            name ??= vLines.FirstOrDefault(l => debtorLedgerIds.Contains(l.LedgerId) || creditorLedgerIds.Contains(l.LedgerId))?.LedgerName;
            name ??= vLines.OrderByDescending(l => l.Amount).Select(l => l.LedgerName).FirstOrDefault();
            // The amount shown is the largest single line. A voucher without lines gets 0 and can
            // end up with a null name.
            var amount = vLines.OrderByDescending(l => l.Amount).Select(l => l.Amount).FirstOrDefault();
            return new RecentVoucherSummaryDto(v.Id, v.VoucherNumber, v.VoucherDate, v.TypeName, v.Category, name, amount);
        }).ToList();

        // ---- Sales vs purchase per month of this financial year --------
        var monthlyTrend = new List<MonthlyTrendPointDto>();
        // Adds one point per calendar month, from the financial year's start month up to the month
        // containing the reference date; the last month is cut off at the reference date. Values
        // use the same largest-of-three rule and the same signs as the period totals.
        for (var m = new DateOnly(currentFyStart.Year, currentFyStart.Month, 1); m <= today; m = m.AddMonths(1))
        {
            var monthEnd = m.AddMonths(1).AddDays(-1);
            decimal sales = 0m, purchase = 0m;
            foreach (var vd in voucherSummaries.Where(v => v.VoucherDate >= m && v.VoucherDate <= monthEnd && v.VoucherDate <= today))
            {
                var amount = Math.Max(Math.Max(vd.DebitAmount, vd.CreditAmount), itemTotalByVoucher.GetValueOrDefault(vd.VoucherId, 0m));
                if (vd.Category == VoucherCategory.Sales || vd.Category == VoucherCategory.PosInvoice) sales += amount;
                else if (vd.Category == VoucherCategory.CreditNote) sales -= amount;
                else if (vd.Category == VoucherCategory.Purchase) purchase += amount;
                else if (vd.Category == VoucherCategory.DebitNote) purchase -= amount;
            }
            // Month labels are three-letter names in the invariant culture, so they do not change
            // with the server's locale.
            monthlyTrend.Add(new MonthlyTrendPointDto(m.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture), m.Year, m.Month,
                Math.Round(sales, 2, MidpointRounding.AwayFromZero), Math.Round(purchase, 2, MidpointRounding.AwayFromZero)));
        }

        return new DetailedDashboardSummaryDto(
            company.Name,
            dataAsOn,
            today,
            executive,
            kpis,
            monthlyTopCustomers,
            topCustomers,
            topMovingItems,
            topReceivables,
            topPayables,
            topSuppliers,
            recentEnriched,
            monthlyTrend);
    }

    /// <summary>
    /// Running totals for one period, which ToPeriodMetrics turns into rounded metrics.
    /// </summary>
    private sealed class PeriodAccumulator
    {
        public decimal Sales, Purchase, SalesUnits, PurchaseUnits, Cogs;
    }

    /// <summary>
    /// A flattened ledger line carrying its voucher's category and date. Both the customer and
    /// supplier rankings group on this shape.
    /// </summary>
    private record LineDto(Guid LedgerId, BalanceType Side, decimal Amount, Guid VoucherId, VoucherCategory Category, DateOnly VoucherDate);
}
