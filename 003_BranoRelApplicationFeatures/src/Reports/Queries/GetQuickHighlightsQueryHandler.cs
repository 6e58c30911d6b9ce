using System.Globalization;
using System.Text.RegularExpressions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Builds every highlight candidate for one company, scores each one, and returns the 15 highest
/// scores with a 1-based rank. Scores from different rules are on unrelated scales (percent, days,
/// rupees), so the order comes from how those magnitudes compare.
/// </summary>
public class GetQuickHighlightsQueryHandler : IRequestHandler<GetQuickHighlightsQuery, QuickHighlightsDto>
{
    /// <summary>
    /// Formatting with the en-IN culture groups digits in the Indian style, so "N2" renders
    /// 1234567.5 as 12,34,567.50 in every summary and caption below.
    /// </summary>
    private static readonly CultureInfo IN = CultureInfo.GetCultureInfo("en-IN");

    private readonly IApplicationDbContext _db;
    private readonly IMediator _mediator;
    private readonly IMemoryCache _cache;

    public GetQuickHighlightsQueryHandler(IApplicationDbContext db, IMediator mediator, IMemoryCache cache)
    {
        _db = db;
        _mediator = mediator;
        _cache = cache;
    }

    // Evaluates every rule against the company's books for the company's "current period".
    // Where a rule has supporting rows (which parties owe money, which item had the lowest
    // margin, …) those are returned alongside it so the UI can expand them inline.
    public async Task<QuickHighlightsDto> Handle(GetQuickHighlightsQuery request, CancellationToken cancellationToken)
    {
        // FirstAsync throws when no company has this id, so an unknown company fails the request
        // rather than returning an empty list.
        var company = await _db.Companies
            .FirstAsync(c => c.Id == request.CompanyId, cancellationToken);
        // "Today" is the company's period end, not the clock date, so every date range below is
        // anchored to the books and not to when the dashboard is opened.
        var today = BranoRel.Application.Common.BusinessClock.Today;
        // The first day of the period-end month. Every "this month" rule runs from here to today,
        // both ends included.
        var thisMonthStart = new DateOnly(today.Year, today.Month, 1);

        // Shared supporting data — each fetched once and reused by whichever rules need it,
        // instead of one rule re-querying what an earlier rule already loaded.
        var bills = (await _mediator.Send(new GetOutstandingBillsQuery(request.CompanyId, today), cancellationToken)).Receivables.ToList();
        // A bill's concentration is its share of all pending receivables, in percent.
        var billsPendingTotal = bills.Sum(b => b.PendingAmount);
        decimal ConcentrationPercent(OutstandingBillDto b) => billsPendingTotal == 0 ? 0 : b.PendingAmount * 100m / billsPendingTotal;
        var stocks = await _db.StockItems
            .Where(s => s.CompanyId == request.CompanyId)
            .Select(s => new { s.Id, s.Name })
            .ToListAsync(cancellationToken);
        var stockNameMap = stocks.ToDictionary(s => s.Id, s => s.Name);
        // FIFO/weighted costing + starting-balance stock need the full item ledger. Only two
        // rules consume it (sell-at-a-loss + lowest-margin), so memoise it for a few minutes — a
        // whole-company replay re-running every time you open the dashboard was the expensive part.
        var fifoByItem = await _cache.GetOrCreateAsync($"qh-fifo:{company.Id}", async entry =>
        {
            // The cache key holds only the company id, so for 3 minutes after the first call every
            // request for that company reuses that costing, whatever its period end. Voucher or
            // period changes show up only once the entry expires.
            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(3);
            return await StockCostingCalculator.ComputeAsync(_db, request.CompanyId, today, cancellationToken);
        });

        // Sales, gross profit and gross margin % of all costed sales between two dates.
        (decimal Sales, decimal GrossProfit, decimal MarginPct) MarginBetween(DateOnly start, DateOnly end)
        {
            // Example: sales 1000 and COGS 850 in range give gross profit 150 and a margin of
            // 15.00%. With no sales the margin is 0 rather than a division by zero.
            decimal sales = 0m;
            decimal cogs = 0m;
            foreach (var item in fifoByItem.Values)
            {
                foreach (var e in item.CogsEvents)
                {
                    // Events dated exactly on the start or end date count.
                    if (e.VoucherDate < start || e.VoucherDate > end) continue;
                    sales += e.SalesValue;
                    cogs += e.Cogs;
                }
            }
            var grossProfit = sales - cogs;
            var marginPct = sales != 0m
                ? Math.Round(grossProfit / sales * 100, 2, MidpointRounding.AwayFromZero)
                : 0m;
            return (Math.Round(sales, 2, MidpointRounding.AwayFromZero),
                    Math.Round(grossProfit, 2, MidpointRounding.AwayFromZero),
                    marginPct);
        }

        // Chart of accounts — used to tell customers, cash/bank balances and sales only.
        // Resolved from a ledger's account group, the same way the Balance Sheet / P&L do it,
        // rather than matching nominal-ledger names (which miss several spellings).
        var groups = await _db.AccountGroups
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);
        var groupMap = groups.ToDictionary(g => g.Id);

        // A ledger belongs to a customer when its group, or any parent group, is named like
        // "Sundry Debtors" or "Customer".
        bool IsDebtor(AccountGroup? group)
        {
            // Holds the groups already visited, so a parent chain that loops back on itself ends
            // the walk instead of spinning forever.
            var seen = new HashSet<Guid>();
            while (group is not null && seen.Add(group.Id))
            {
                var name = group.Name ?? "";
                if (Regex.IsMatch(name, @"\bSundry\s+Debtors?\b", RegexOptions.IgnoreCase) ||
                    Regex.IsMatch(name, @"\bCustomer\b", RegexOptions.IgnoreCase))
                    return true;
                // A parent id that isn't in this company's groups ends the walk just as a root
                // group does.
                if (group.ParentGroupId is null || !groupMap.TryGetValue(group.ParentGroupId.Value, out group))
                    break;
            }
            return false;
        }

        // Cash/bank funds are found through the chart of accounts: when a group literally
        // sounds like bank or cash (walking the parent chain, like IsDebtor above), its
        // ledgers count, so a balance kept under such a group is never reported as zero.
        bool IsCashOrBankGroup(AccountGroup? group)
        {
            // Same cycle guard as in IsDebtor.
            var seen = new HashSet<Guid>();
            while (group is not null && seen.Add(group.Id))
            {
                if (Regex.IsMatch(group.Name ?? "", @"\bCash\b", RegexOptions.IgnoreCase) ||
                    Regex.IsMatch(group.Name ?? "", @"\bBank\b", RegexOptions.IgnoreCase))
                    return true;
                // The parent lookup is the same as in IsDebtor. The nearest group on the chain
                // whose name contains "Cash" or "Bank" as a whole word qualifies the ledger.
                if (group.ParentGroupId is null || !groupMap.TryGetValue(group.ParentGroupId.Value, out group))
                    break;
            }
            return false;
        }

        var ledgers = await _db.Ledgers
            .AsNoTracking()
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);
        // A ledger with no account group is never treated as a customer.
        var debtorLedgerIds = ledgers
            .Where(l => l.AccountGroup is not null && IsDebtor(l.AccountGroup))
            .Select(l => l.Id)
            .ToHashSet();
        var ledgerNameMap = ledgers.ToDictionary(l => l.Id, l => l.Name);
        // A ledger can be in both sets when its group chain matches both the debtor and the
        // cash/bank names.
        var cashBankIds = ledgers
            .Where(l => l.AccountGroup is not null && IsCashOrBankGroup(l.AccountGroup))
            .Select(l => l.Id)
            .ToHashSet();

        // Booked sales vouchers this month, used for the customer-side rules.
        var salesCategories = new[] { VoucherCategory.Sales, VoucherCategory.CreditNote };
        // When BooksBeginningDate is null, the current period start is used instead, so stock
        // rotation always has a start date.
        var booksBeginning = company.BooksBeginningFrom != default ? company.BooksBeginningFrom : company.CurrentFinancialYearFrom;
        // Only active vouchers of this company dated within this month count, and only their rows
        // that hit a customer ledger.
        var periodSales = await _db.Vouchers
            .AsNoTracking()
            .Where(v => salesCategories.Contains(v.VoucherType.Category)
                        && v.Status == VoucherStatus.Posted
                        && v.CompanyId == request.CompanyId
                        && v.VoucherDate >= thisMonthStart
                        && v.VoucherDate <= today)
            .SelectMany(v => v.Lines, (v, r) => new { r.LedgerId, r.Amount, r.Side, v.VoucherType.Category })
            .Where(r => debtorLedgerIds.Contains(r.LedgerId))
            .ToListAsync(cancellationToken);

        // Net sales per customer: invoices debit the customer, credit notes credit it back.
        var customerSales = periodSales
            .GroupBy(l => l.LedgerId)
            .Select(g => new
            {
                LedgerId = g.Key,
                Net = g.Where(x => x.Category != VoucherCategory.CreditNote && x.Side == BalanceType.Debit).Sum(x => x.Amount)
                      - g.Where(x => x.Category == VoucherCategory.CreditNote && x.Side == BalanceType.Credit).Sum(x => x.Amount)
            })
            .Where(x => x.Net > 0)
            .OrderByDescending(x => x.Net)
            .ToList();
        // Every entry left has Net above zero, so this total is positive whenever the list is
        // non-empty. That keeps the per-customer percentages under rule J from dividing by zero.
        var totalCustomerSales = customerSales.Sum(x => x.Net);

        // ---- stock-quality rules (from the FIFO / weighted-average engine) ----
        var thisMonthMargin = MarginBetween(thisMonthStart, today).GrossProfit;

        // Groups this month's costed sale events per item. Each item contributes its summed
        // quantity, sales, COGS and gross profit.
        var sellingAtLoss = fifoByItem
            .SelectMany(kv => kv.Value.CogsEvents, (kv, e) => new { kv.Key, e })
            .Where(x => x.e.VoucherDate >= thisMonthStart && x.e.VoucherDate <= today)
            .GroupBy(x => x.Key)
            .Select(g => new
            {
                StockItemId = g.Key,
                NetQty = g.Sum(x => x.e.Quantity),
                Sales = g.Sum(x => x.e.SalesValue),
                Cogs = g.Sum(x => x.e.Cogs),
                GrossProfit = g.Sum(x => x.e.SalesValue) - g.Sum(x => x.e.Cogs)
            })
            // Selling below cost shows as a negative cost adjustment — genuinely sold (net qty > 0)
            // but netted out for a gross loss. A sub-rupee rounding difference (e.g. -0.0000001)
            // is not a real loss — require more than 0.5 paise of loss.
            .Where(x => x.NetQty > 0 && x.GrossProfit < -0.005m)
            .OrderBy(x => x.GrossProfit)
            .Take(15)
            .Select(x =>
            {
                // An item id with no stock item record still shows under a placeholder name.
                var name = stockNameMap.GetValueOrDefault(x.StockItemId) ?? "(unknown item)";
                // The loss is flipped to a positive amount, so the detail rows list losses as
                // positive rupee figures.
                var loss = -Math.Round(x.GrossProfit, 2, MidpointRounding.AwayFromZero);
                var caption = $"qty {x.NetQty.ToString("0.###", IN)} · sold ₹{x.Sales.ToString("N2", IN)} · cost ₹{x.Cogs.ToString("N2", IN)}";
                return new QuickHighlightDetailDto(name, loss, caption, StockItemId: x.StockItemId);
            })
            .ToList();

        // ---- bad-business rules (overdue receivables) ----
        var overdue = bills.Where(r => (r.OverdueDays ?? 0) > 0).ToList();

        // ---- candidate evaluation ----
        var candidates = new List<Candidate>();

        // A. Receivable overdue
        if (overdue.Count > 0)
        {
            // The largest single overdue bill. Its amount scales the score below.
            var worst = overdue.OrderByDescending(b => b.PendingAmount).First();
            var topNames = string.Join(" and ",
                overdue.OrderByDescending(b => b.PendingAmount).Take(2).Select(b => b.LedgerName));
            // Score is total overdue over the largest overdue bill, times 100. Example: bills of
            // 500, 300 and 200 score 1000 / 500 × 100 = 200. A single bill always scores 100.
            var score = worst.PendingAmount > decimal.Zero
                ? (double)(100.0m * overdue.Sum(b => b.PendingAmount) / worst.PendingAmount)
                : 0;
            candidates.Add(new Candidate(
                Key: "receivable-overdue",
                Title: "Receivable Overdue",
                Summary: $"{overdue.Count} customer(s) overdue — {topNames}, etc.",
                Sign: "-",
                SuggestedAction: "Send payment reminders / follow up",
                ReportKey: "outstanding-receivables",
                ReportLabel: "Outstanding Receivables",
                Score: score,
                Details: OverdueByParty(overdue),
                From: thisMonthStart,
                To: today));
        }

        // B. Top receivable dependent customer — a concentration / over-exposure signal, so it
        // reads as a warning (-) like "Receivable Overdue" above; "dependent" only means over-
        // reliance on one debtor. The real overdue risk is the "Receivable Overdue" rule above.
        if (bills.Count > 0)
        {
            // The largest pending bill of all, overdue or not. Its ConcentrationPercent is taken
            // as it comes on the bill row.
            var top = bills.OrderByDescending(b => b.PendingAmount).First();
            candidates.Add(new Candidate(
                Key: "top-receivable-dependent-customer",
                Title: "Top Receivable Dependent Customer",
                Summary: $"{top.LedgerName} contributes {ConcentrationPercent(top):0.00}% of the pending receivables",
                Sign: "-",
                SuggestedAction: "Review dependency on this customer",
                ReportKey: "outstanding-receivables",
                ReportLabel: "Outstanding Receivables",
                Score: (double)ConcentrationPercent(top),
                Details: bills
                    .Where(b =>
                    {
                        // Bills with no overdue value are left out of the detail rows, while the
                        // headline above still considers them.
                        var od = b.OverdueDays;
                        return od.HasValue && od.GetValueOrDefault() > 0;
                    })
                    .GroupBy(b => new { b.LedgerId, b.LedgerName })
                    .Select(g => new QuickHighlightDetailDto(
                        g.Key.LedgerName,
                        g.Sum(b => b.PendingAmount),
                        $"{g.Count()} bill(s) overdue · oldest {g.Max(b => b.OverdueDays ?? 0)} day(s)",
                        LedgerId: g.Key.LedgerId))
                    .OrderByDescending(d => d.Amount)
                    .Take(15).ToList(),
                From: thisMonthStart,
                To: today));
        }

        // C. Selling at a loss — negative gross profit on a sale net of returns.
        if (sellingAtLoss.Count > 0)
        {
            // sellingAtLoss is ordered from the largest loss down, so the first entry carries the
            // largest loss and sets the score.
            var score = (double)Math.Abs(sellingAtLoss[0].Amount);
            candidates.Add(new Candidate(
                Key: "sell-at-a-loss",
                Title: "Selling Some Items at a Loss",
                Summary: $"{sellingAtLoss.Count} item(s) selling below cost — {sellingAtLoss[0].Name}, etc.",
                Sign: "-",
                SuggestedAction: "Renegotiate pricing / review sales mix",
            ReportKey: "daybook",
            ReportLabel: "Day Book Report",
            Score: score,
            Details: sellingAtLoss,
            From: thisMonthStart,
            To: today,
            DetailsCaption: "Items · loss"));
        }

        // D. Low profit — this month's gross margin across all sales this period
        candidates.Add(new Candidate(
            Key: "low-profit",
            Title: "Low Profit",
            Summary: $"{Math.Round(thisMonthMargin, 2, MidpointRounding.AwayFromZero):N2} margin this period",
            Sign: "-",
            SuggestedAction: "Evaluate product mix & cost structure",
            ReportKey: "profit-and-loss",
            ReportLabel: "Profit & Loss",
            Score: (double)(-thisMonthMargin)));

        // E. Lowest gross profit margin — worst realised FIFO margin %
        var lowestMargin = fifoByItem
            .Where(kv => kv.Value.CogsEvents.Sum(e => e.SalesValue) != decimal.Zero)
            .Select(kv =>
            {
                // Realised margin over each item's full costed history, not just this month.
                // Example: sales 2000 and COGS 1900 give 5.00%.
                var sales = kv.Value.CogsEvents.Sum(e => e.SalesValue);
                var m = (sales - kv.Value.CogsEvents.Sum(e => e.Cogs)) / sales;
                var pct = Math.Round(m * 100, 2, MidpointRounding.AwayFromZero);
                var name = stockNameMap.GetValueOrDefault(kv.Key);
                return (pct, name);
            })
            .OrderBy(x => x.pct)
            .FirstOrDefault();
        // The name is null both when no item had sales (the default tuple) and when the item id
        // has no name. Either way rules E and G are skipped.
        if (lowestMargin.name is not null)
        {
            candidates.Add(new Candidate(
                Key: "lowest-profit-margin",
                Title: "Lowest Profit Margin",
                Summary: $"{lowestMargin.pct:N2}% margin — {lowestMargin.name}",
                Sign: "-",
                SuggestedAction: "Raise pricing on this item",
                ReportKey: "stock-summary",
                ReportLabel: "Stock Item Summary",
                Score: 100 - (double)lowestMargin.pct));
        }

        // ---- other receivable rules (payment-behaviour) ----
        // F. Customers that take the most collection days
        if (bills.Count > 0)
        {
            // A null overdue value sorts as 0 days, so with no overdue bills the "worst" payer
            // shows 0 days.
            var worstPayers = bills.OrderByDescending(b => b.OverdueDays ?? 0).Take(3).ToList();
            var worstDays = worstPayers[0].OverdueDays ?? 0;
            candidates.Add(new Candidate(
                Key: "customers-most-days",
                Title: "Customers That Take the Most Days for Collection",
                Summary: $"{worstPayers[0].LedgerName} holds ₹{worstPayers[0].PendingAmount.ToString("N2", IN)} pending for {worstDays} days, etc.",
                Sign: "-",
                SuggestedAction: "Tighten collection terms / follow up these customers",
                ReportKey: "outstanding-receivables",
                ReportLabel: "Outstanding Receivables",
                Score: worstDays));
        }

        // F2. Weighted average collection period across all customers
        if (bills.Count > 0)
        {
            // Every bill weighs the same, whatever its amount, and a null overdue value counts as
            // 0 days.
            var avgCollection = bills.Average(b => b.OverdueDays ?? 0);
            candidates.Add(new Candidate(
                Key: "avg-collection-period",
                Title: "Weighted Average Collection Period",
                Summary: $"{avgCollection:N1} days to recover — {bills.Count} invoice(s) reviewed",
                Sign: "-",
                SuggestedAction: avgCollection > 60
                    ? "Collections are critically slow — prioritise follow-ups"
                    : avgCollection > 30
                        ? "Collection period above the 30-day benchmark — review standards"
                        : "Within benchmark — maintain existing practices",
                ReportKey: "outstanding-receivables",
                ReportLabel: "Outstanding Receivables",
                Score: (double)avgCollection));
        }

        // F3–F6. Per-ageing-bucket counts
        foreach (var (key, title, days) in new[]
        {
            ("pending-0-30", "Pending Receivables (0–30 Days)", 0),
            ("pending-31-45", "Pending Receivables (31–45 Days)", 31),
            ("pending-46-90", "Pending Receivables (46–90 Days)", 46),
            ("pending-90-plus", "Pending Receivables (90+ Days)", 91),
        })
        {
            // The 0–30 bucket counts bills up to 30 days. Each later bucket counts bills from its
            // lower bound up to its upper bound, so a 100-day bill is counted only in the 91 bucket.
            var bucket = days == 0
                ? bills.Where(b => (b.OverdueDays ?? 0) <= 30).ToList()
                : bills.Where(b => (b.OverdueDays ?? 0) >= days
                                   && (b.OverdueDays ?? 0) <= (days == 31 ? 45 : days == 46 ? 90 : int.MaxValue)).ToList();
            // Empty buckets produce no highlight at all.
            if (bucket.Count == 0) continue;
            // The label must match the switch cases below exactly, including the en dash.
            // Otherwise the action falls through to the critical text.
            var label = days == 0 ? "0–30" : days == 31 ? "31–45" : days == 46 ? "46–90" : "90+";
            candidates.Add(new Candidate(
                Key: key,
                Title: title,
                Summary: $"{bucket.Count} customer(s) in the {label} day ageing bucket",
                Sign: "-",
                SuggestedAction: label switch
                {
                    "0–30" => "Current receivables — monitor normally",
                    "31–45" => "Moderately overdue — follow up before it escalates",
                    "46–90" => "Overdue invoices requiring attention",
                    _ => "Critical ageing — urgent follow-up needed"
                },
                ReportKey: "outstanding-receivables",
                ReportLabel: "Outstanding Receivables",
                Score: days == 0 ? 10 : days == 31 ? 35 : days == 46 ? 60 : 95));
        }

        // ---- other stock / cash rules ----
        // G. Raise low margin — worst FIFO margin %, same candidate as E but framed as action
        if (lowestMargin.name is not null)
        {
            candidates.Add(new Candidate(
                Key: "raise-item-sold-at-low-margin",
                Title: "Raise Item Sold at Low Margin",
                Summary: $"{lowestMargin.name} — {lowestMargin.pct:N2}% margin",
                Sign: "-",
                SuggestedAction: "Renegotiate cost or raise price on this item",
                ReportKey: "stock-summary",
                ReportLabel: "Stock Item Summary",
                Score: 100 - (double)lowestMargin.pct));
        }

        // H. Loss scenario — margin below 1.5%
        if (bills.Count > 0)
        {
            // The "sales" compared here is the total of pending receivable bills, not this month's
            // sales.
            var totalSales = bills.Sum(b => b.PendingAmount);
            // Fires when this month's gross profit is below 1.5% of that total. Example: pending
            // 100000 gives a threshold of 1500.
            if (totalSales > decimal.Zero && thisMonthMargin < totalSales * 0.015m)
            {
                // Example: profit 900 on 100000 shows 0.9%. A negative profit shows a negative
                // percent.
                var pct = Math.Round(thisMonthMargin / totalSales * 100, 1, MidpointRounding.AwayFromZero);
                candidates.Add(new Candidate(
                    Key: "loss-scenario",
                    Title: "Loss Scenario",
                    Summary: $"Margin of {thisMonthMargin.ToString("N2", IN)} ({pct}%) on sales of {totalSales.ToString("N2", IN)}",
                    Sign: "-",
                    SuggestedAction: "Review pricing strategy — company is operating at low margin",
                    ReportKey: "profit-and-loss",
                    ReportLabel: "Profit & Loss",
                    Score: (double)(0 - thisMonthMargin)));
            }
        }

        // L. Highest stock in days — one debtor's share of total pending receivables
        // (concentration — a higher share means more of this company's books in one place).
        if (bills.Count > 1)
        {
            // Only reached with at least two bills, so a single bill never raises this
            // concentration highlight.
            var topDebtor = bills.OrderByDescending(b => b.PendingAmount).First();
            candidates.Add(new Candidate(
                Key: "highest-stock-in-days",
                Title: "Highest Stock in Days",
                Summary: $"{topDebtor.LedgerName} accounts for {ConcentrationPercent(topDebtor):0.00}% of pending receivables",
                Sign: "*",
                SuggestedAction: "Consider diversifying — over-exposed to one debtor",
                ReportKey: "outstanding-receivables",
                ReportLabel: "Outstanding Receivables",
                Score: (double)ConcentrationPercent(topDebtor),
                Details: bills
                    .GroupBy(b => new { b.LedgerId, b.LedgerName })
                    .Select(g => new QuickHighlightDetailDto(
                        g.Key.LedgerName,
                        g.Sum(b => b.PendingAmount),
                        $"{g.Count()} bill(s) outstanding",
                        LedgerId: g.Key.LedgerId))
                    .OrderByDescending(d => d.Amount)
                    .Take(10).ToList(),
                From: thisMonthStart,
                To: today));
        }

        // H. Closing stock value — sum of the closing FIFO layer values
        var closingStockValue = fifoByItem.Values
            .SelectMany(r => r.RemainingLayers)
            .Sum(l => l.Value);
        // Scored by the rupee value itself, so a large closing stock tends to outrank the percent-
        // and day-based rules.
        candidates.Add(new Candidate(
            Key: "closing-stock-value-pc",
            Title: "Closing Stock Value (PC)",
            Summary: $"{closingStockValue.ToString("N2", IN)} closing stock",
            Sign: "",
            SuggestedAction: "Track inventory levels — above-normal stock ties up capital",
            ReportKey: "stock-summary",
            ReportLabel: "Stock Item Summary",
            Score: (double)closingStockValue));

        // Cash/bank position: balance per ledger up to today and this month's outflow.
        var cashBankRows = await _db.Vouchers
            .AsNoTracking()
            .Where(v => v.Status == VoucherStatus.Posted
                        && v.CompanyId == request.CompanyId
                        && v.VoucherDate <= today)
            .SelectMany(v => v.Lines, (v, r) => new { r.LedgerId, r.Side, r.Amount, v.VoucherDate })
            .Where(r => cashBankIds.Contains(r.LedgerId))
            .GroupBy(r => r.LedgerId)
            .Select(g => new
            {
                LedgerId = g.Key,
                Balance = g.Sum(r => r.Side == BalanceType.Debit ? r.Amount : -r.Amount),
                MonthOutflow = g.Sum(r => r.Side == BalanceType.Credit && r.VoucherDate >= thisMonthStart ? r.Amount : 0m)
            })
            .ToListAsync(cancellationToken);
        // Balance is debits minus credits over all time up to today, so a ledger that is overdrawn
        // or in credit lowers the total.
        var cashBankBalance = cashBankRows.Sum(t => t.Balance);
        // This month's credits to cash/bank, used as the spending rate for rule M.
        var totalExpense = cashBankRows.Sum(t => t.MonthOutflow);

        // I. Leakage risk — a genuine time-money signal: pending receivables (cost of
        // money tied up) vs cash on hand. Sales-vs-expense was too noisy (the history has
        // long gaps — e.g. a ledger stops being used for years — which made this flag
        // almost every company) and cash-flow-timing is already its own highlight.
        var pendingReceivables = bills.Sum(b => b.PendingAmount);
        // Fires only when something is pending and it exceeds cash/bank. The score is negative, so
        // this rule ranks low.
        if (pendingReceivables > decimal.Zero && pendingReceivables > cashBankBalance)
        {
            candidates.Add(new Candidate(
                Key: "leakage-risk",
                Title: "Leakage Risk",
                Summary: $"Pending receivables ({pendingReceivables.ToString("N2", IN)}) exceed cash on hand ({cashBankBalance.ToString("N2", IN)})",
                Sign: "-",
                SuggestedAction: "Review time-money leakage — speed up collections",
                ReportKey: "outstanding-receivables",
                ReportLabel: "Outstanding Receivables",
                Score: (double)(cashBankBalance - pendingReceivables)));
        }

        // I. Cash flow — cash/bank balance
        candidates.Add(new Candidate(
            Key: "cash-flow-timing",
            Title: "Cash Flow Timing",
            Summary: $"Cash/bank balance {cashBankBalance.ToString("N2", IN)}",
            Sign: "",
            SuggestedAction: "Monitor cash position — maintain healthy reserves",
            ReportKey: "cash-flow",
            ReportLabel: "Cashflow Statement",
            Score: (double)cashBankBalance));

        // J. Top performing customer — the largest net sales this month
        var topCustomer = customerSales.FirstOrDefault();
        // customerSales is ordered by net sales from the largest down, so the first entry is the
        // top customer.
        if (topCustomer is not null)
        {
            candidates.Add(new Candidate(
                Key: "top-performing-area",
                Title: "Top Performing Area",
                Summary: $"{ledgerNameMap.GetValueOrDefault(topCustomer.LedgerId) ?? "(unknown customer)"} leads with {topCustomer.Net.ToString("N2", IN)} in sales this month",
                Sign: "+",
                SuggestedAction: "Replicate strategies from top-performing customers",
                ReportKey: "outstanding-receivables",
                ReportLabel: "Outstanding Receivables",
                Score: (double)topCustomer.Net,
                Details: customerSales
                    .Take(15)
                    .Select(c => new QuickHighlightDetailDto(
                        ledgerNameMap.GetValueOrDefault(c.LedgerId) ?? "(unknown customer)",
                        c.Net,
                        $"{Math.Round(c.Net / totalCustomerSales * 100, 1, MidpointRounding.AwayFromZero)}% of this month's customer sales",
                        LedgerId: c.LedgerId))
                    .ToList(),
                From: thisMonthStart,
                To: today));
        }

        // K. Stock rotation days — weighted average across all items
        // Opening layers are the items' opening stock at its opening rate.
        var totalOpeningValue = await _db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == request.CompanyId)
            .SumAsync(s => s.OpeningStockQty * s.OpeningStockRate, cancellationToken);
        var totalClosingValue = fifoByItem.Values.SelectMany(r => r.RemainingLayers).Sum(l => l.Value);
        var totalCogs = fifoByItem.Values
            .SelectMany(r => r.CogsEvents)
            .Where(e => e.VoucherDate >= booksBeginning && e.VoucherDate <= today)
            .Sum(e => e.Cogs);
        // Inclusive day count. Example: books beginning on 1 April and ending on 30 April give 30
        // days.
        var periodDays = (today.ToDateTime(TimeOnly.MinValue) - booksBeginning.ToDateTime(TimeOnly.MinValue)).TotalDays + 1;
        var avgOpening = totalOpeningValue;
        var avgClosing = totalClosingValue;
        // The mean of total opening and total closing layer values across all items.
        var avgStock = (avgOpening + avgClosing) / 2;
        // Example: average stock 50000 and COGS 365000 over 365 days is 1000 a day, giving 50
        // days. With no COGS, the -1 result skips the rule.
        var rotationDays = totalCogs > decimal.Zero
            ? (int)Math.Round(avgStock / (totalCogs / (decimal)periodDays))
            : -1;
        // A rotation that rounds to 0 days is also skipped.
        if (rotationDays > 0)
        {
            candidates.Add(new Candidate(
                Key: "stock-rotation-days",
                Title: "Stock Rotation Days",
                Summary: $"{rotationDays} days inventory outstanding",
                Sign: "",
                SuggestedAction: rotationDays > 90
                    ? "Stock moves too slowly — increase velocity or reduce inventory"
                    : rotationDays > 60
                        ? "Rotation slightly elevated — review slow-moving items"
                        : "Healthy rotation — maintain current pace",
                ReportKey: "stock-summary",
                ReportLabel: "Stock Item Summary",
                Score: -rotationDays));
        }

        // L. Top losing party — the debtor carrying the most overdue receivables
        // (equivalent to the creditor with most liability in TallyPrime).
        var topLosing = bills
            .Where(r => (r.OverdueDays ?? 0) > 0)
            .GroupBy(r => new { r.LedgerId, r.LedgerName })
            .OrderByDescending(g => g.Sum(r => r.PendingAmount))
            .FirstOrDefault();
        // Null when no bill is overdue. In that case no highlight is added.
        if (topLosing is not null)
        {
            candidates.Add(new Candidate(
                Key: "top-losing-party",
                Title: "Top Losing Party",
                Summary: $"{topLosing.Key.LedgerName} — {topLosing.Sum(r => r.PendingAmount).ToString("N2", IN)}",
                Sign: "-",
                SuggestedAction: "Review terms with this counterparty",
                ReportKey: "outstanding-receivables",
                ReportLabel: "Outstanding Receivables",
                Score: (double)topLosing.Sum(r => r.PendingAmount)));
        }

        // M. Cash in days — days of cash-on-hand at this month's spending rate. Using
        // float-skewed raw ratios made tiny amounts look like astronomical runways; this is
        // the same run-rate measure the P&L revenue card now uses. Capped rather than
        // trusted past ~2 years: a 70-year "runway" means nothing.
        var cashInDays = cashBankBalance <= decimal.Zero ? 0
            : totalExpense <= decimal.Zero ? 730
            : Math.Min(Math.Round(cashBankBalance / (totalExpense / (decimal)Math.Max(1, (today.ToDateTime(TimeOnly.MinValue) - thisMonthStart.ToDateTime(TimeOnly.MinValue)).TotalDays + 1)), 0), 730);
        // Example: a balance of 60000 and 30000 spent over the 15 days so far is 2000 a day,
        // giving 30 days. No spending gives the 730 cap. A zero or negative balance gives 0.
        candidates.Add(new Candidate(
            Key: "cash-in-days-pc",
            Title: "Cash in Days (PC)",
            Summary: $"{cashInDays} days of cash-on-hand",
            Sign: "",
            SuggestedAction: "Monitor cash runway — maintain buffer above industry norm",
            ReportKey: "cash-flow",
            ReportLabel: "Cashflow Statement",
            Score: (double)cashInDays));

        // ---- assemble & sort: highest score first ----
        var ordered = candidates
            .OrderByDescending(c => c.Score)
            .Take(15)
            .Select((c, i) => new QuickHighlightDto(
                Rank: i + 1,
                Key: c.Key,
                Title: c.Title,
                Summary: c.Summary,
                Sign: c.Sign,
                SuggestedAction: c.SuggestedAction,
                ReportKey: c.ReportKey,
                ReportLabel: c.ReportLabel,
                FromDate: c.From,
                ToDate: c.To,
                Details: c.Details ?? Array.Empty<QuickHighlightDetailDto>(),
                DetailsCaption: c.DetailsCaption))
            .ToList();

        // Candidates without details are returned with an empty list rather than null.
        return new QuickHighlightsDto(today, ordered);
    }

    // ---- helpers ----
    private static List<QuickHighlightDetailDto> OverdueByParty(IEnumerable<OutstandingBillDto> bills) =>
        bills
            .GroupBy(b => new { b.LedgerId, b.LedgerName })
            .Select(g => new QuickHighlightDetailDto(
                g.Key.LedgerName,
                g.Sum(b => b.PendingAmount),
                $"{g.Count()} bill(s) overdue · oldest {g.Max(b => b.OverdueDays ?? 0)} day(s)",
                LedgerId: g.Key.LedgerId))
            .OrderByDescending(d => d.Amount)
            .Take(15)
            .ToList();

    // ---- internal value object ----
    private record Candidate(
        string Key,
        string Title,
        string Summary,
        string Sign,
        string SuggestedAction,
        string ReportKey,
        string ReportLabel,
        double Score,
        IReadOnlyList<QuickHighlightDetailDto>? Details = null,
        DateOnly? From = null,
        DateOnly? To = null,
        string? DetailsCaption = null);
}
