using BranoRel.Application.Common.Exceptions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.Reports;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

// The Owner Consolidated Dashboard. Assembled at the HQ from data the ordinary branch-to-HQ
// sync already replicates.
//
// Every number is derived fresh from the stored ledger lines / bills rather than read off a
// replicated summary row.

/// <summary>
/// Figures for several stretches of dates, per branch and across every branch in scope.
/// </summary>
/// <remarks>
/// Tax charged or paid on bills is kept apart from sales and purchases, so Sales Accounts
/// nets off tax that was charged and Purchase Accounts nets off tax paid, and nothing under Tax
/// reaches <see cref="OwnerFiguresDto.GrossProfit"/>. Tax is listed beside it rather than dropped.
/// </remarks>
public sealed class GetOwnerDashboardQueryHandler
    : IRequestHandler<GetOwnerDashboardQuery, OwnerDashboardDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;
    private readonly ICurrentUserService? _user;

    public GetOwnerDashboardQueryHandler(IApplicationDbContext db, ISender sender, ICurrentUserService? user = null)
    {
        _db = db;
        _sender = sender;
        _user = user;
    }

    // Days after which an unpaid receivable counts as a bad debt.
    private const int BadDebtDays = 180;

    private const string StockValueBasis =
        "Stock at each item's purchase rate (opening stock rate where no purchase rate is set).";

    private sealed class Acc
    {
        public decimal SalesExTax, SalesTax;
        public decimal SalesReturns;
        public decimal PurchaseExTax, PurchaseTax;
        public decimal Cogs;
        public decimal DirectExp, DirectInc;
        public decimal IndirectExp, IndirectInc;
        /// <summary>
        /// A set of voucher ids, so each sales bill counts once however many accumulators it is
        /// added to.
        /// </summary>
        public readonly HashSet<Guid> Bills = [];

        public OwnerFiguresDto ToDto(Guid? branchId)
        {
            decimal R(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero);

            // Example: sales 1,000, cost of goods 600, direct expense 50, direct income 10 gives
            // gross profit 360 and margin 36.00%.
            var grossProfit = SalesExTax - Cogs - DirectExp + DirectInc;
            var netProfit = grossProfit - IndirectExp + IndirectInc;

            return new OwnerFiguresDto(
                branchId,
                R(SalesExTax), R(SalesTax), R(SalesExTax + SalesTax), R(SalesReturns),
                Bills.Count, Bills.Count > 0 ? R((SalesExTax + SalesTax) / Bills.Count) : 0,
                R(PurchaseExTax), R(PurchaseTax), R(PurchaseExTax + PurchaseTax),
                R(Cogs), R(DirectExp), R(DirectInc), R(grossProfit),
                SalesExTax != 0 ? decimal.Round(grossProfit / SalesExTax * 100, 2, MidpointRounding.AwayFromZero) : 0,
                R(IndirectExp), R(IndirectInc), R(netProfit));
        }
    }

    public async Task<OwnerDashboardDto> Handle(GetOwnerDashboardQuery request, CancellationToken ct)
    {
        var cid = (Guid?)request.CompanyId;
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == cid, ct)
            ?? throw new NotFoundException(nameof(Company), cid!);
        // Branch columns: the company's active branches, headquarters first.
        var head = await _db.Branches.AsNoTracking()
            .Where(b => b.CompanyId == cid && b.IsActive)
            .OrderByDescending(b => b.IsHeadquarters).ThenBy(b => b.BranchCode)
            .Select(b => new BranchColumnDto(b.Id, b.BranchCode, b.BranchName, b.IsHeadquarters))
            .ToListAsync(ct);
        // The branches the user may see; a user without branch grants sees them all.
        var scope = _user is null ? null : await BranchScope.AllowedAsync(_db, _user, cid!.Value, ct);
        var allowed = scope ?? head.Select(b => b.BranchId).ToHashSet();

        var hqId = head.Where(b => b.IsHeadquarters)
            .Select(b => (Guid?)b.BranchId).FirstOrDefault();

        // The picker narrows within the allowed branches; without a pick a restricted user gets
        // exactly their branches and an unrestricted one everything.
        var chosen = request.BranchIds is { Count: > 0 }
            ? request.BranchIds.Where(allowed.Contains).ToList()
            : scope?.ToList() ?? new List<Guid>();
        var noBranches = chosen.Count == 0;
        var branchSet = chosen.ToHashSet();

        var today = request.AsOf ?? BranchSalesPulseHelpers.Today();
        // Without a start the headline period is the financial year (April to March) to date.
        var fromDate = request.From ?? (today.Month >= 4 ? new DateOnly(today.Year, 4, 1) : new DateOnly(today.Year - 1, 4, 1));
        // Day of month of the end date, never zero, so the projection division is defined.
        var elapsed = today.Day;
        var daysInMonth = DateTime.DaysInMonth(today.Year, today.Month);

        // Branches follow the same scope selection as every other figure above them, so the
        // overview columns never list a branch the numbers beside them do not include.
        var branches = head.Where(b => allowed.Contains(b.BranchId))
            .Where(b => noBranches || chosen.Contains(b.BranchId))
            .ToList();

        // --- The periods the dashboard reports on -----------------------------------------
        //
        // The comparison column is the same stretch lifted one year; the month-end projection
        // reads off the month to date and compares with the same days of the previous month.
        var lastFromDate = fromDate.AddYears(-1);
        var lastToDate = today.AddYears(-1);
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        var lastMonthStart = monthStart.AddMonths(-1);
        // Same day number in the previous month, clamped to that month's length: today 31 March
        // gives last month 1–29 February in a leap year.
        var lastMonthEnd = lastMonthStart.AddDays(
            Math.Min(today.Day, DateTime.DaysInMonth(lastMonthStart.Year, lastMonthStart.Month)) - 1);

        var periods = new[]
        {
            (Key: "custom", Name: "", From: fromDate, To: today),
            (Key: "yoy", Name: $"· {fromDate:MMM d} – {today:MMM d, yyyy}",
                From: lastFromDate, To: lastToDate),
            (Key: "today", Name: "Today", From: today, To: today),
            (Key: "yesterday", Name: "Yesterday", From: today.AddDays(-1), To: today.AddDays(-1)),
            (Key: "mtd", Name: "Month to date", From: monthStart, To: today),
            (Key: "lastMonth", Name: "Last month to date", From: lastMonthStart, To: lastMonthEnd),
            // The same number of days right before the headline period.
            (Key: "customPrev", Name: "Previous period", From: fromDate.AddDays(fromDate.DayNumber - today.DayNumber - 1),
                To: fromDate.AddDays(-1)),
        };
        // Earliest start across all periods, normally a year back, so one query covers every
        // period.
        var earliest = periods.Min(p => p.From);

        // --- Classify the ledgers ---------------------------------------------------------
        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == cid)
            .ToListAsync(ct);

        var ledgerRows = await (from l in _db.Ledgers
                where l.CompanyId == cid
                select new { l.Id, l.AccountGroupId, l.Name, l.OpeningBalance, l.OpeningBalanceType })
            .ToListAsync(ct);

        var cls = OwnerLedgerClassifier.Classify(
            groups, ledgerRows.Select(l => (l.Id, l.AccountGroupId, l.Name)).ToList());

        var pnlLedgers = cls
            .Where(kv => kv.Value is OwnerLedgerClass.Sales or OwnerLedgerClass.Purchase or OwnerLedgerClass.Tax
                or OwnerLedgerClass.DirectExpense or OwnerLedgerClass.DirectIncome
                or OwnerLedgerClass.IndirectExpense or OwnerLedgerClass.IndirectIncome)
            .Select(kv => kv.Key)
            .ToList();
        var balLedgers = cls
            .Where(kv => kv.Value is OwnerLedgerClass.Receivable or OwnerLedgerClass.Payable
                or OwnerLedgerClass.Cash or OwnerLedgerClass.Bank)
            .Select(kv => kv.Key)
            .ToHashSet();

        // Only profit and loss ledgers are loaded for periods; balance ledgers are summed from the
        // start of the books in a separate query.
        var lines = await (from e in _db.VoucherLines
                join v in _db.Vouchers on e.VoucherId equals v.Id
                where v.CompanyId == cid && v.Status == VoucherStatus.Posted
                      && pnlLedgers.Contains(e.LedgerId)
                      && v.VoucherDate >= earliest && v.VoucherDate <= today
                select new { v.BranchId, Date = v.VoucherDate, v.VoucherType.Category, e.LedgerId, e.Side, e.Amount })
            .ToListAsync(ct);

        // Sales bills and their returns. Counted by header so a bill with several items is
        // not counted several times.
        var salesBillOf = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == cid && v.Status == VoucherStatus.Posted
                        && (v.VoucherType.Category == VoucherCategory.Sales || v.VoucherType.Category == VoucherCategory.PosInvoice
                            || v.VoucherType.Category == VoucherCategory.CreditNote)
                        && v.VoucherDate >= earliest && v.VoucherDate <= today)
            .Select(v => new { v.Id, v.BranchId, Date = v.VoucherDate, v.VoucherType.Category })
            .ToListAsync(ct);
        var billIds = salesBillOf.Select(b => b.Id).ToList();

        var billItems = await (from i in _db.VoucherItemLines
                join v in _db.Vouchers on i.VoucherId equals v.Id
                where billIds.Contains(i.VoucherId)
                select new { i.VoucherId, ItemId = i.StockItemId, i.Quantity, v.BranchId, Date = v.VoucherDate, v.VoucherType.Category })
            .ToListAsync(ct);

        // Actual inventory, valued at each SKU's snapshotted purchase rate — read only once,
        // for the end of the window.
        var skus = await (from s in _db.StockItems
                where s.CompanyId == cid
                      && s.IsActive
                select new { s.Id, s.PurchaseRate, s.OpeningStockRate }).ToListAsync(ct);

        var costById = skus.ToDictionary(
            s => s.Id, s => s.PurchaseRate > 0 ? s.PurchaseRate : s.OpeningStockRate);

        // Quantities per item and branch as of the end of the window, in the user's branch scope.
        var stock = await new GetBranchStockQueryHandler(_db, _user).Handle(
            new GetBranchStockQuery(cid!.Value, PageSize: int.MaxValue, AsOf: today), ct);
        var invq = stock.Items.SelectMany(i => stock.Branches.Select((b, k) =>
            (b.BranchId, ItemId: i.StockItemId, Qty: i.Quantities[k])));
        var stockByBranch = new Dictionary<Guid, decimal>();
        foreach (var z in invq)
        {
            // Stock is valued at the same per-SKU cost as cost of goods; unknown items add
            // nothing.
            if (!stockByBranch.TryGetValue(z.BranchId, out var v)) v = 0;
            stockByBranch[z.BranchId] = v + z.Qty * (costById.TryGetValue(z.ItemId, out var c) ? c : 0);
        }

        var balances = await (from e in _db.VoucherLines
                join v in _db.Vouchers on e.VoucherId equals v.Id
                where v.CompanyId == cid && v.Status == VoucherStatus.Posted
                      && balLedgers.Contains(e.LedgerId)
                      && v.VoucherDate <= today
                group e by new { v.BranchId, e.LedgerId } into g
                select new
                {
                    g.Key.BranchId, g.Key.LedgerId,
                    Net = g.Sum(x => x.Side == BalanceType.Debit ? x.Amount : -x.Amount)
                })
            .ToListAsync(ct);

        // One accumulator map per entry of periods, in the same order; acc[4] and acc[5] are read
        // by position as "mtd" and "lastMonth", so reordering periods breaks the month-end
        // projection.
        var acc = periods.Select(_ => new Dictionary<Guid, Acc>()).ToArray();

        Acc At(int p, Guid key)
            => acc[p].TryGetValue(key, out var a) ? a : acc[p][key] = new Acc();

        IEnumerable<int> EachPeriodContaining(DateOnly d)
            => Enumerable.Range(0, periods.Length)
                .Where(i => d >= periods[i].From && d <= periods[i].To);

        // Lines with no branch are booked to the headquarters branch; if there is none, Owner
        // returns null and InScope drops the line whenever branches were chosen.
        Guid? Owner(Guid? branch) => branch ?? hqId;

        bool InScope(Guid? branch) => noBranches || (Owner(branch) is Guid key && branchSet.Contains(key));

        void Each(Guid? branch, DateOnly date, Action<Acc> f)
        {
            if (!InScope(branch)) return;
            // With no branch chosen everything folds into Guid.Empty alone; otherwise each line
            // goes to its owning branch and also to Guid.Empty, which then holds the total across
            // the chosen branches.
            var key = noBranches ? Guid.Empty : Owner(branch)!.Value;
            foreach (var i in EachPeriodContaining(date))
            {
                f(At(i, key));
                if (!noBranches) f(At(i, Guid.Empty));
            }
        }

        foreach (var l in lines)
        {
            // Every loaded ledger comes from cls, so this guard only protects against a mismatch.
            if (!cls.TryGetValue(l.LedgerId, out var c)) continue;
            var dr = l.Side == BalanceType.Debit ? l.Amount : -l.Amount;
            var salesBill = l.Category is VoucherCategory.Sales or VoucherCategory.PosInvoice;
            var purchaseBill = l.Category == VoucherCategory.Purchase;

            void Apply(Acc a)
            {
                switch (c)
                {
                    case OwnerLedgerClass.Sales:
                        // Sales ledgers carry credits, so the debit-positive amount is negated; a
                        // return's debit lowers sales here and is also tallied separately in
                        // SalesReturns.
                        a.SalesExTax -= dr;
                        if (l.Category == VoucherCategory.CreditNote && l.Side == BalanceType.Debit)
                            a.SalesReturns += l.Amount;
                        break;
                    case OwnerLedgerClass.Purchase: a.PurchaseExTax += dr; break;
                    case OwnerLedgerClass.Tax:
                        // Tax is split by the voucher category only; tax lines on any other
                        // category (returns, journals) reach neither SalesTax nor PurchaseTax.
                        if (salesBill) a.SalesTax -= dr;
                        else if (purchaseBill) a.PurchaseTax += dr;
                        break;
                    case OwnerLedgerClass.DirectExpense: a.DirectExp += dr; break;
                    case OwnerLedgerClass.DirectIncome: a.DirectInc -= dr; break;
                    case OwnerLedgerClass.IndirectExpense: a.IndirectExp += dr; break;
                    case OwnerLedgerClass.IndirectIncome: a.IndirectInc -= dr; break;
                }
            }

            Each(l.BranchId, l.Date, Apply);
        }

        // Only sales headers count as bills; returns are left out of the count.
        foreach (var b in salesBillOf.Where(b => b.Category != VoucherCategory.CreditNote))
        {
            Each(b.BranchId, b.Date, a => a.Bills.Add(b.Id));
        }

        foreach (var b in billItems)
        {
            // Cost uses the SKU's current purchase rate, falling back to the opening stock rate
            // when that is zero; items not in the active SKU list cost nothing.
            var cost = b.Quantity * (costById.TryGetValue(b.ItemId, out var c) ? c : 0);
            // A returned item puts its cost back, so cost of goods drops by the returned quantity
            // times the unit cost.
            if (b.Category == VoucherCategory.CreditNote) cost = -cost;

            Each(b.BranchId, b.Date, a => a.Cogs += cost);
        }

        var dashboardPeriods = periods
            .Select((p, i) => new OwnerPeriodDto(p.Key, p.Name, p.From, p.To,
                (acc[i].GetValueOrDefault(Guid.Empty) ?? new Acc()).ToDto(null),
                branches.Select(b => (acc[i].GetValueOrDefault(b.BranchId) ?? new Acc()).ToDto(b.BranchId)).ToList()))
            .ToList();

        // --- Position per branch ------------------------------------------------------------
        //
        // Each branch total is the assets — receivables plus stock at cost plus cash — less the
        // liabilities.
        var position = new Dictionary<Guid, decimal[]>();
        // The first period, "owner", is the one the dashboard opens on and the one returned as the
        // headline totals.
        var openSlug = dashboardPeriods.FirstOrDefault()?.Key ?? "";
        var owner = dashboardPeriods.FirstOrDefault(p => p.Key == openSlug)?.Total
            ?? new Acc().ToDto(null);

        decimal[] Slot(Guid key)
            => position.TryGetValue(key, out var a) ? a : position[key] = new decimal[4];

        void Add(Guid? branch, Guid ledgerId, decimal net)
        {
            if (!InScope(branch)) return;

            // Payables are credit balances, so flipping the sign makes them a positive liability
            // that the position total subtracts.
            var sign = cls[ledgerId] == OwnerLedgerClass.Payable ? -1m : 1m;
            // Slots are 0 receivable, 1 payable, 2 cash, 3 bank; the bank slot is also the
            // fallback for any other class.
            var slot = cls[ledgerId] switch
            {
                OwnerLedgerClass.Receivable => 0,
                OwnerLedgerClass.Payable => 1,
                OwnerLedgerClass.Cash => 2,
                _ => 3
            };

            if (!noBranches) Slot(Owner(branch)!.Value)[slot] += sign * net;
            Slot(Guid.Empty)[slot] += sign * net;
        }

        foreach (var b in balances)
        {
            Add(b.BranchId, b.LedgerId, b.Net);
        }

        // Opening balances carry no branch, so they land on the headquarters branch through Owner.
        foreach (var l in ledgerRows.Where(l => balLedgers.Contains(l.Id) && l.OpeningBalance != 0))
        {
            Add(null, l.Id, l.OpeningBalanceType == BalanceType.Debit ? l.OpeningBalance : -l.OpeningBalance);
        }

        static decimal Round(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero);

        OwnerPositionDto PositionOf(Guid? branchId, decimal stock)
        {
            var p = position.GetValueOrDefault(branchId ?? Guid.Empty) ?? new decimal[4];
            // Cash in the position is cash ledgers plus bank ledgers.
            var cash = p[2] + p[3];
            return new OwnerPositionDto(
                branchId, Round(stock), Round(p[0]), Round(p[1]),
                Round(p[2]), Round(p[3]), Round(cash), Round(stock + p[0] + cash - p[1]));
        }

        // The overall stock sums only the branches listed, so it matches the branch columns beside
        // it.
        var hqPosition = PositionOf(null, branches.Sum(b => stockByBranch.GetValueOrDefault(b.BranchId)));
        var positions = branches
            .Select(b => PositionOf(b.BranchId, stockByBranch.GetValueOrDefault(b.BranchId)))
            .ToList();

        var hqMonthEnd = MonthEndFor(null);

        // --- Bad debtors (point-in-time) ------------------------------------------------
        // Receivables outstanding beyond the threshold, from the ageing's last bucket.
        var aging = await _sender.Send(new GetOwnerAgingQuery(cid!.Value, "receivables", today,
            noBranches ? null : chosen, null, new List<int> { BadDebtDays }), ct);
        var badDebtors = new OwnerBadDebtsDto(
            aging.Rows.Count(r => r.Buckets[^1] > 0), aging.TotalBuckets[^1], BadDebtDays, 0m);

        // --- HQ's lag from each branch via each device's last sync -----------------------------
        // One entry per listed branch, so the lists line up with Branches.
        var statusCols = branches.ToList();
        var syncTimes = await _db.Branches.AsNoTracking()
            .Where(b => b.CompanyId == cid)
            .Select(b => new { b.Id, b.IsHeadquarters, b.LastSyncAtUtc })
            .ToListAsync(ct);

        var syncStatus = statusCols
            .Select(b =>
            {
                var sync = syncTimes.FirstOrDefault(t => t.Id == b.BranchId);
                return new OwnerBranchStatusDto(b.BranchId,
                    sync != null && sync.IsHeadquarters ? DateTimeOffset.UtcNow : sync?.LastSyncAtUtc);
            })
            .ToList();

        return new OwnerDashboardDto(
            company.Name, today, branches, dashboardPeriods, hqPosition, positions,
            hqMonthEnd, statusCols.Select(b => MonthEndFor(b.BranchId)).ToList(),
            badDebtors, StockValueBasis, syncStatus);

        OwnerMonthEndDto MonthEndFor(Guid? branchId)
        {
            var key = branchId ?? Guid.Empty;
            var m = (acc[4].GetValueOrDefault(key) ?? new Acc()).ToDto(branchId);
            var x = (acc[5].GetValueOrDefault(key) ?? new Acc()).ToDto(branchId);
            // Linear projection: 12,000 over 10 elapsed days in a 30-day month projects 36,000.
            decimal Proj(decimal v) => Round(v / elapsed * daysInMonth);
            return new OwnerMonthEndDto(branchId, elapsed, daysInMonth,
                m.SalesExTax, Proj(m.SalesExTax), m.GrossProfit, Proj(m.GrossProfit), m.NetProfit, Proj(m.NetProfit),
                x.GrossProfit, x.NetProfit);
        }
    }
}
