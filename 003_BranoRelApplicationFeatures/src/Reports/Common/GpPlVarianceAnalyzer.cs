using System.Text.RegularExpressions;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Explains why a GP PL line and Standard P&amp;L disagree.
///
/// The two statements are built on different base data — GP PL reads voucher
/// item lines while Standard P&amp;L works from posted ledger
/// movements plus opening balances — so no single cause exists. Every
/// candidate here corresponds to a reason the two can actually differ:
///   - GP PL counts only vouchers dated inside the period; Standard P&amp;L also
///     carries the ledger's opening balance.
///   - GP PL buckets a ledger by its explicit GP PL Configuration mapping;
///     Standard P&amp;L buckets by ledger nature + AffectsGrossProfit, so a
///     ledger in a non-standard group can be invisible in one statement and
///     not the other.
///   - Item-line amounts are not always the same as the voucher's posted
///     amount (discounts, freight, returns, rounding), so a ledger's total can
///     differ even when the same ledger is compared on both sides.
///   - Two GP PL heads can map the same ledger, so its amount is counted twice
///     while Standard P&amp;L counts it once.
/// </summary>
public static class GpPlVarianceAnalyzer
{
    // Differences below this are rounding noise and are not reported.
    private static readonly decimal Tolerance = 0.005m;

    // Details are a breakdown, not a second report — cap ledger rows so the
    // dialog stays readable; the overflow is shown as one combined row.
    private const int MaxLedgerRows = 40;

    public const string KindComponent = "Component";
    public const string KindLedger = "Ledger";
    public const string KindAdjustment = "Adjustment";

    // ---------------------------------------------------------------------
    // Per-item analysis. Returns empty for lines that have no breakdown here
    // so the caller can fall back.
    // ---------------------------------------------------------------------

    public static IReadOnlyList<GpPlVarianceDetailDto> Explain(
        string itemKey,
        GpPlVarianceInputs input,
        decimal variance)
    {
        var ctx = new Ctx(input);
        var s = input.StandardPl;

        switch (itemKey)
        {
            case "SalesRevenue":
                var salesRows = SalesRows(ctx, level: 0);
                salesRows.AddRange(Remainder(salesRows, variance, level: 0,
                    "Rounding, or Sales-ledger fallback used when no invoices exist."));
                return salesRows;

            case "GrossProfit":
            {
                // Gross Profit is compared by its components: Sales / Direct
                // Income and Cost of Goods Sold, with the ledgers behind each.
                var rows = GrossProfitRows(ctx);
                // Remainder must be given only the level-0 component rows. The level-1 ledger rows
                // beneath them explain the same money and would double the accounted amount.
                rows.AddRange(Remainder(rows.Where(r => r.Level == 0).ToList(), variance, level: 0, "Rounding difference."));
                return rows;
            }

            case "NetProfit":
            {
                var rows = NetProfitRows(ctx);
                rows.AddRange(Remainder(rows.Where(r => r.Level == 0).ToList(), variance, level: 0, "Rounding difference."));
                return rows;
            }

            case "OtherIncome":
            {
                // OtherIncome is compared only with Indirect Incomes. Direct Incomes are covered
                // by the Sales rows.
                var rows = Cap(LedgerRows(ctx, 0,
                    new[] { new HeadSpec("OtherIncome", true, 1) },
                    new[] { new StdSpec(s.IndirectIncomes, 1) }, impactSign: 1), 0);
                rows.AddRange(Remainder(rows, variance, level: 0, "Rounding difference."));
                return rows;
            }

            case "AllOtherExpense":
            {
                var rows = Cap(LedgerRows(ctx, 0,
                    new[] { new HeadSpec("AllOtherExpense", false, 1), new HeadSpec("GroupCost", false, 1) }, new[] { new StdSpec(s.IndirectExpenses, 1) }, impactSign: 1), 0);
                rows.AddRange(Remainder(rows, variance, level: 0, "Rounding difference."));
                return rows;
            }

            case "ExclusiveCost":
            {
                var rows = Cap(LedgerRows(ctx, 0,
                    new[] { new HeadSpec("AllOtherExpense", false, 1) }, new[] { new StdSpec(s.IndirectExpenses, 1) }, impactSign: 1), 0);
                rows.AddRange(Remainder(rows, variance, level: 0, "Rounding difference."));
                return rows;
            }

            case "GroupCost":
            {
                var rows = Cap(LedgerRows(ctx, 0,
                    new[] { new HeadSpec("GroupCost", false, 1) }, Array.Empty<StdSpec>(), impactSign: 1,
                    fixedReason: "Standard P&L has no separate Group Cost line; these ledgers are already inside its Indirect Expenses."), 0);
                rows.AddRange(Remainder(rows, variance, level: 0, "Rounding difference."));
                return rows;
            }

            default:
                // Every other line has no ledger route on the GP PL side, so
                // there is nothing to break down here.
                return Array.Empty<GpPlVarianceDetailDto>();
        }
    }

    // ---------------------------------------------------------------------
    // Component rows. Each GP PL quantity is laid against the Standard P&L
    // quantity that is supposed to match it, with the ledgers behind it below.
    // ---------------------------------------------------------------------

    private static List<GpPlVarianceDetailDto> GrossProfitRows(Ctx c)
    {
        var s = c.Input.StandardPl;
        var gpSales = Total(c, "TotalSales");
        var gpGp = Total(c, "GrossProfit");
        // GP PL has no cost total of its own, so cost is derived from its Sales and Gross Profit.
        // Example: sales 1,000 and GP 300 give COGS 700.
        var gpCogs = gpSales - gpGp;
        var stdCogs = s.OpeningStock + s.DirectExpenseTotal - s.ClosingStock;

        var rows = new List<GpPlVarianceDetailDto>
        {
            Row(KindComponent, 0, null, "Sales / Direct Income", null,
                gpSales, s.DirectIncomeTotal, gpSales - s.DirectIncomeTotal,
                "GP PL builds Sales from invoice item lines; Standard P&L adds up the Direct Income ledgers. Ledgers behind the gap are listed below."),
        };

        rows.AddRange(SalesRows(c, level: 1));

        rows.Add(Row(KindComponent, 0, null, "Cost of goods sold", null,
            gpCogs, stdCogs, -(gpCogs - stdCogs),
            "GP PL costs every item sold at its dealer price (qty x DP). Standard P&L costs Opening Stock + Direct Expenses (incl. purchases) - Closing Stock."));

        rows.Add(Row(KindComponent, 1, null, "GP PL cost (qty x item dealer price)", null,
            gpCogs, 0m, -gpCogs,
            "Not read from purchase ledgers - it comes from item master rates, so price changes, wastage or stock adjustments never reach it."));
        rows.Add(Row(KindComponent, 1, null, "Opening Stock (Standard P&L)", null,
            0m, s.OpeningStock, s.OpeningStock,
            "Standard P&L adds the opening stock value to the cost."));

        var directExpenses = new List<GpPlVarianceDetailDto>();
        foreach (var line in s.DirectExpenses)
        {
            if (Math.Abs(line.Amount) < Tolerance) continue;
            c.MovementById.TryGetValue(line.LedgerId, out var m);
            var mappedHeads = MappedHeadNames(c, line.LedgerId);
            string reason;
            // The DirectExpenses head mapping is checked first, so a ledger that is both mapped
            // and named like a purchase gets the mapping reason.
            if (HeadContains(c, "DirectExpenses", line.LedgerId))
                reason = $"Mapped to GP PL head '{mappedHeads}', which is deducted from GP (MC) Value in Gross Profit - check the period and the amount posted.";
            else if (IsPurchaseLike(line.LedgerName, m?.GroupName))
                reason = "Purchase ledger: Standard P&L deducts actual purchases, GP PL costs sales at item dealer price instead.";
            else
                reason = "Direct expense deducted in Standard P&L's trading account; GP PL does not deduct it from Gross Profit.";
            directExpenses.Add(Row(KindLedger, 1, line.LedgerId, line.LedgerName, m?.GroupName,
                0m, line.Amount, line.Amount, reason, mappedHeads));
        }
        rows.AddRange(Cap(directExpenses, 1));

        rows.Add(Row(KindComponent, 1, null, "Closing Stock (Standard P&L)", null,
            0m, -s.ClosingStock, -s.ClosingStock,
            "Standard P&L deducts the closing stock value from the cost."));

        return rows;
    }

    private static List<GpPlVarianceDetailDto> NetProfitRows(Ctx c)
    {
        var s = c.Input.StandardPl;
        var gpGp = Total(c, "GrossProfit");
        var gpOther = Total(c, "OtherIncome");
        // GroupCost is added because the Standard P&L counterpart for both is the single Indirect
        // Expenses total.
        var gpOtherExp = Total(c, "AllOtherExpense") + Total(c, "GroupCost");
        var rows = new List<GpPlVarianceDetailDto>
        {
            Row(KindComponent, 0, null, "Gross Profit", null,
                gpGp, s.GrossProfit, gpGp - s.GrossProfit,
                "Carried over from the Gross Profit line - open that line for its ledger-level breakdown."),
            Row(KindComponent, 0, null, "Other / Indirect Income", null,
                gpOther, s.IndirectIncomeTotal, gpOther - s.IndirectIncomeTotal, null),
        };
        rows.AddRange(Cap(LedgerRows(c, 1,
            new[] { new HeadSpec("OtherIncome", true, 1) },
            new[] { new StdSpec(s.IndirectIncomes, 1) }, impactSign: 1), 1));
        rows.Add(Row(KindComponent, 0, null, "Expenses (All Other Expenses + Group Cost)", null,
            gpOtherExp, s.IndirectExpenseTotal, -(gpOtherExp - s.IndirectExpenseTotal), null));
        rows.AddRange(Cap(LedgerRows(c, 1,
            new[] { new HeadSpec("AllOtherExpense", false, 1), new HeadSpec("GroupCost", false, 1) }, new[] { new StdSpec(s.IndirectExpenses, 1) }, impactSign: -1), 1));
        return rows;
    }

    /// <summary>
    /// The Sales / Direct Income table shared by the Sales Revenue row and the
    /// Gross Profit row. Pairs the GP PL Sales ledgers with the Standard P&amp;L
    /// Direct Income ledgers by ledger id.
    /// </summary>
    private static List<GpPlVarianceDetailDto> SalesRows(Ctx c, int level)
    {
        var rows = new List<GpPlVarianceDetailDto>();
        var s = c.Input.StandardPl;
        var stdByLedger = new Dictionary<Guid, (string Name, decimal Amount)>();
        foreach (var l in s.DirectIncomes)
        {
            // The same ledger can appear on more than one Direct Income line, so the amounts are
            // accumulated per ledger rather than overwritten.
            var amount = stdByLedger.TryGetValue(l.LedgerId, out var prev) ? prev.Amount : 0m;
            stdByLedger[l.LedgerId] = (l.LedgerName, amount + l.Amount);
        }

        var ledgerIds = new HashSet<Guid>(c.Input.SalesByLedger.Keys);
        ledgerIds.UnionWith(stdByLedger.Keys);

        foreach (var id in ledgerIds)
        {
            var gp = c.Input.SalesByLedger.TryGetValue(id, out var g) ? g : 0m;
            var std = stdByLedger.TryGetValue(id, out var sd) ? sd.Amount : 0m;
            var diff = gp - std;
            if (Math.Abs(diff) < Tolerance) continue;

            c.MovementById.TryGetValue(id, out var m);
            // Here the Standard P&L name wins over the movement name, which is the reverse of
            // LedgerRows.
            var name = stdByLedger.TryGetValue(id, out var nm) ? nm.Name : m?.LedgerName ?? "(ledger)";

            string reason;
            if (Math.Abs(std) < Tolerance)
                reason = "GP PL counts Sales / POS vouchers posted to this ledger, but Standard P&L does not treat it as a Direct Income ledger.";
            else if (Math.Abs(gp) < Tolerance)
                reason = "Standard P&L has postings here (Journal, Receipt, opening balance or vouchers without item lines) that GP PL does not read as sales.";
            else
                reason = "GP PL uses invoice item-line amounts, Standard P&L uses the ledger posting: discounts, freight / other charges, returns, rounding or the opening balance explain the gap.";

            rows.Add(Row(KindLedger, level, id, name, m?.GroupName, gp, std, diff, reason, MappedHeadNames(c, id)));
        }
        // Capping runs before the no-ledger adjustment row is added, so that row is always kept
        // and never folded into the overflow.
        rows = Cap(rows, level);

        var salesWithoutLedger = c.Input.SalesWithoutLedger;
        if (Math.Abs(salesWithoutLedger) >= Tolerance)
        {
            rows.Add(Row(KindAdjustment, level, null, "Sales vouchers with no Sales-ledger line", null,
                salesWithoutLedger, 0m, salesWithoutLedger,
                "GP PL counted item lines on vouchers that post nothing to a Sales ledger, so Standard P&L cannot show them under any Direct Income ledger."));
        }

        return rows;
    }

    // ---------------------------------------------------------------------
    // Ledger level. Sums the movements of a head's mapped ledgers and the
    // lines of its Standard P&L counterpart(s), then reports every ledger
    // whose two amounts differ.
    // ---------------------------------------------------------------------

    private static List<GpPlVarianceDetailDto> LedgerRows(Ctx c, int level,
        IReadOnlyList<HeadSpec> heads, IReadOnlyList<StdSpec> stds, int impactSign,
        string? fixedReason = null)
    {
        var gpByLedger = new Dictionary<Guid, decimal>();
        var gpHitCount = new Dictionary<Guid, int>();
        foreach (var head in heads)
        {
            if (!c.Input.HeadLedgerMap.TryGetValue(head.HeadKey, out var ids)) continue;
            foreach (var id in ids)
            {
                // Mapped ledgers with no movement in the period are skipped. This leaves them
                // absent from gpByLedger, and a Standard-only amount then reads as gp 0.
                if (!c.MovementById.TryGetValue(id, out var m)) continue;
                // CreditPositive picks the sign convention for the head. Income heads take credit
                // minus debit, expense heads take debit minus credit, so both come out positive in
                // normal use.
                var amt = (head.CreditPositive ? m.Credit - m.Debit : m.Debit - m.Credit);
                if (amt == 0m) continue;
                // A ledger mapped under more than one compared head is summed once per head.
                // gpHitCount records how many times, so ReasonFor can report double counting.
                gpByLedger[id] = (gpByLedger.TryGetValue(id, out var prev) ? prev : 0m) + head.Sign * amt;
                gpHitCount[id] = (gpHitCount.TryGetValue(id, out var count) ? count : 0) + 1;
            }
        }

        var stdByLedger = new Dictionary<Guid, decimal>();
        var stdName = new Dictionary<Guid, string>();
        foreach (var std in stds)
        {
            foreach (var l in std.Lines)
            {
                // The name from the Standard line is only a fallback. The movement's own
                // LedgerName wins when present (see line 304).
                stdByLedger[l.LedgerId] = (stdByLedger.TryGetValue(l.LedgerId, out var prev) ? prev : 0m) + std.Sign * l.Amount;
                stdName[l.LedgerId] = l.LedgerName;
            }
        }

        var comparedHeadKeys = heads.Select(h => h.HeadKey).ToHashSet();
        var ledgerIds = new HashSet<Guid>(gpByLedger.Keys);
        ledgerIds.UnionWith(stdByLedger.Keys);

        var rows = new List<GpPlVarianceDetailDto>();
        foreach (var id in ledgerIds)
        {
            var gp = gpByLedger.TryGetValue(id, out var gv) ? gv : 0m;
            var std = stdByLedger.TryGetValue(id, out var sv) ? sv : 0m;
            var diff = gp - std;
            if (Math.Abs(diff) < Tolerance) continue;

            c.MovementById.TryGetValue(id, out var m);
            var name = m?.LedgerName ?? (stdName.TryGetValue(id, out var n) ? n : "(ledger)");
            var reason = fixedReason ?? ReasonFor(c, id, gp, std,
                gpHitCount.TryGetValue(id, out var hits) ? hits : 0, comparedHeadKeys, m);
            rows.Add(Row(KindLedger, level, id, name, m?.GroupName, gp, std, impactSign * diff, reason, MappedHeadNames(c, id)));
        }

        return rows;
    }

    private static string ReasonFor(Ctx c, Guid ledgerId, decimal gp, decimal std, int hits,
        ISet<string> comparedHeads, LedgerBalanceResult? m)
    {
        // These checks use Tolerance, so a side below half a cent counts as empty. A ledger
        // present on only one side gets a classification reason. When both sides hold amounts, the
        // reason is double mapping if there is one, otherwise opening balance.
        if (Math.Abs(gp) >= Tolerance && Math.Abs(std) < Tolerance)
        {
            var stdClass = StandardClass(m);
            if (stdClass is not null)
                return $"Standard P&L reports this ledger as {stdClass}, which this line is not compared with.";
            return $"Sits in group '{m?.GroupName ?? "(none)"}', which is not an Income / Expense group, so Standard P&L ignores it.";
        }
        if (Math.Abs(gp) < Tolerance && Math.Abs(std) >= Tolerance)
        {
            // The gp side is empty here, yet the ledger is mapped under a compared head.
            // LedgerRows skips mapped ledgers without movements, so the Standard amount can only
            // be the opening balance.
            if (comparedHeads.Any(k => HeadContains(c, k, ledgerId)))
                return "Mapped to this head, but only its opening balance counts in Standard P&L - there are no vouchers in the period.";
            var elsewhere = MappedHeadNames(c, ledgerId);
            if (!string.IsNullOrEmpty(elsewhere))
                return $"Mapped to GP PL head '{elsewhere}', not to this one, so GP PL reports it on a different line.";
            return "Not mapped to any GP PL head - add it in GP PL Configuration so GP PL includes it.";
        }
        if (hits > 1)
            return $"Mapped to {hits} GP PL heads in this comparison, so GP PL counts it {hits} times.";
        return "Standard P&L also carries the ledger's opening balance, while GP PL counts only vouchers dated inside the period.";
    }

    private static List<GpPlVarianceDetailDto> Cap(List<GpPlVarianceDetailDto> rows, int level)
    {
        // Rows are sorted by absolute impact, then by name, so the kept rows are the largest gaps
        // and the order is stable across runs. Every returned list comes out sorted, even when no
        // cap applies.
        var ordered = rows
            .OrderByDescending(r => Math.Abs(r.Impact))
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (ordered.Count <= MaxLedgerRows)
            return ordered;

        var kept = ordered.Take(MaxLedgerRows).ToList();
        var rest = ordered.Skip(MaxLedgerRows).ToList();
        kept.Add(Row(KindAdjustment, level, null,
            $"{rest.Count} other ledgers (smaller differences)", null,
            rest.Sum(r => r.GpPlAmount), rest.Sum(r => r.StandardAmount), rest.Sum(r => r.Impact),
            "Combined so the list stays readable; open the ledgers in Ledger Statement for full detail."));
        return kept;
    }

    /// <summary>
    /// Whatever part of the headline variance the rows above did not account for.
    /// Adding this row is what keeps the breakdown summing to the total.
    /// </summary>
    private static List<GpPlVarianceDetailDto> Remainder(
        IReadOnlyCollection<GpPlVarianceDetailDto> levelZeroRows, decimal variance, int level, string reason)
    {
        // Only rows at the requested level count. Child rows restate their parent's gap, so
        // summing them too would count it twice. Example: variance 500, level-0 impacts 320 and
        // 150, so the remainder row carries 30.
        var accounted = levelZeroRows.Where(r => r.Level == level).Sum(r => r.Impact);
        var remainder = variance - accounted;
        var rows = new List<GpPlVarianceDetailDto>();
        // The threshold here is 0.01, not Tolerance, because the row impacts are already rounded
        // to cents. A smaller leftover is just the rounding of those rows.
        if (Math.Abs(remainder) >= 0.01m)
        {
            rows.Add(Row(KindAdjustment, level, null, "Other / rounding differences", null,
                remainder, 0m, remainder, reason));
        }
        return rows;
    }

    /// <summary>
    /// Every amount is rounded to 2 places away from zero, and Difference is recomputed from the
    /// unrounded gpPl - standard rather than from the rounded pair, so Difference can be off by
    /// 0.01 from GpPlAmount - StandardAmount as displayed. A blank or whitespace mappedHeads
    /// becomes null.
    /// </summary>
    private static GpPlVarianceDetailDto Row(string kind, int level, Guid? ledgerId, string name, string? group,
        decimal gpPl, decimal standard, decimal impact, string? reason, string? mappedHeads = null)
        => new(kind, level, ledgerId, name, group,
            Math.Round(gpPl, 2, MidpointRounding.AwayFromZero),
            Math.Round(standard, 2, MidpointRounding.AwayFromZero),
            Math.Round(gpPl - standard, 2, MidpointRounding.AwayFromZero),
            Math.Round(impact, 2, MidpointRounding.AwayFromZero),
            reason, string.IsNullOrWhiteSpace(mappedHeads) ? null : mappedHeads);

    private static decimal Total(Ctx c, string key)
        => c.Input.RowTotals.TryGetValue(key, out var v) ? v : 0m;

    private static bool HeadContains(Ctx c, string headKey, Guid ledgerId)
        => c.Input.HeadLedgerMap.TryGetValue(headKey, out var ids) && ids.Contains(ledgerId);

    /// <summary>GP PL head names this ledger is mapped to.</summary>
    private static string MappedHeadNames(Ctx c, Guid ledgerId)
    {
        var names = new List<string>();
        foreach (var item in GpPlCatalog.Items)
        {
            // Calculated catalog items are totals with no ledger mapping of their own, so they are
            // never listed as a mapped head.
            if (item.IsCalculated) continue;
            if (!HeadContains(c, item.Key, ledgerId)) continue;
            names.Add(HeadDisplayName(item.Name));
        }
        return string.Join(", ", names);
    }

    private static string HeadDisplayName(string catalogName)
        => Regex.Replace(catalogName, @"^\d+[A-Za-z]?\.\s*", string.Empty);

    private static string? StandardClass(LedgerBalanceResult? m)
    {
        if (m is null) return null;
        // Only Income and Expense natures have a Standard P&L class. Anything else returns null,
        // which the caller reads as a ledger that Standard P&L ignores.
        return m.Nature switch
        {
            GroupNature.Income => m.AffectsGrossProfit ? "Direct Income" : "Indirect Income",
            GroupNature.Expenses => m.AffectsGrossProfit ? "Direct Expense" : "Indirect Expense",
            _ => null,
        };
    }

    /// <summary>
    /// True when the ledger or its group is named like a purchase account.
    /// </summary>
    private static bool IsPurchaseLike(string ledgerName, string? groupName)
        => ledgerName.Contains("purchase", StringComparison.OrdinalIgnoreCase)
           || (groupName?.Contains("purchase", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>A mapped head or a Standard P&L category and the sign it contributes.</summary>
    private sealed record HeadSpec(string HeadKey, bool CreditPositive, int Sign);

    private sealed record StdSpec(IReadOnlyList<ProfitAndLossLineDto> Lines, int Sign);

    private sealed class Ctx
    {
        public Ctx(GpPlVarianceInputs input)
        {
            Input = input;
            MovementById = new Dictionary<Guid, LedgerBalanceResult>();
            // If input.Movements repeats a LedgerId, the later entry replaces the earlier one.
            foreach (var m in input.Movements) MovementById[m.LedgerId] = m;
        }

        public GpPlVarianceInputs Input { get; }
        public Dictionary<Guid, LedgerBalanceResult> MovementById { get; }
    }
}
