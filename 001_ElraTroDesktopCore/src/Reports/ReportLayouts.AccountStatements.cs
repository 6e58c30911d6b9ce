/*
 * Builds accounting-statement tables from JSON report results. Each private builder reads one
 * result element, fills one or more TB tables with detail, group and total rows, and returns them
 * through One or Many together with summary cards from Money or Card. The outstanding, movement,
 * statistics, ratio and cash-flow builders only sort, group or sum the delivered lines. The
 * party-balance and group-wise sales builders rebuild an account-group tree from the
 * LayoutContext's AccountGroups, filter ledgers and groups through the context, and roll amounts
 * up that tree. Many detail rows pass an M.Ledger or M.Month value as their drill-down argument.
 */
using System.Text.Json;

namespace ElraTro.Desktop.Core.Reports;

/// <summary>
/// The report bodies, laid out as accounting statements: one <see cref="ReportTable"/> per section,
/// amounts right-aligned, a summary banner where it helps, and each detail row carrying the
/// ledger / month it was built from for drill-down.
/// </summary>
public static partial class ReportLayouts
{
    // ---- Outstandings ---------------------------------------------------------------------
    private static TabulatedReport OutstandingRollup(JsonElement r, bool byLedger)
    {
        var tables = new List<ReportTable>();
        // The same layout is built twice, for the receivables key and then the payables key,
        // giving two tables in that order.
        foreach (var (key, title) in new[] { ("receivables", "Receivables"), ("payables", "Payables") })
        {
            var tb = new TB(title).Text(byLedger ? "Ledger" : "Account Group").Cnt("Bills").Amt("Original").Amt("Pending");
            // Grouping key: with byLedger it is the ledgerId text, or ledgerName when J.G gives
            // null. Otherwise it is accountGroupName, and null or empty names share one
            // "(Ungrouped)" bucket. Example: bills grouped under "Debtors", "" and "Debtors" give
            // a Debtors row with count 2 and an (Ungrouped) row with count 1. Rows are then sorted
            // by Pending, largest first.
            var rows = J.A(r, key).GroupBy(b => byLedger
                    ? (J.G(b, "ledgerId")?.ToString() ?? J.S(b, "ledgerName"))
                    : (J.S(b, "accountGroupName") is { Length: > 0 } n ? n : "(Ungrouped)"))
                .Select(g => (Label: byLedger ? J.S(g.First(), "ledgerName") : g.Key, First: g.First(), Count: g.Count(),
                    Original: g.Sum(b => J.D(b, "originalAmount")), Pending: g.Sum(b => J.D(b, "pendingAmount"))))
                .OrderByDescending(x => x.Pending).ToList();
            // Only ledger-wise rows carry a drill-down value, built from the group's first bill;
            // group-wise rows pass null.
            foreach (var x in rows)
                tb.Row([x.Label, x.Count, x.Original, x.Pending], ReportRowKind.Detail, 0,
                    byLedger ? M.Ledger(x.First, "ledgerId", "ledgerName") : null);
            // These totals are summed from the grouped rows, while the two summary cards read
            // totalReceivable and totalPayable straight from the result.
            tb.Total(["Total", rows.Sum(x => x.Count), rows.Sum(x => x.Original), rows.Sum(x => x.Pending)]);
            tables.Add(tb.Done());
        }
        return Many(tables,
            Money("Total Receivable", J.D(r, "totalReceivable"), SummaryTone.Positive),
            Money("Total Payable", J.D(r, "totalPayable"), SummaryTone.Negative));
    }

    // ---- Account-group trials -------------------------------------------------------------
    private static TabulatedReport PartyLedgerBalances(JsonElement r, LayoutContext c, string rootName)
    {
        var lines = J.A(r, "lines").ToList();
        // The six amount columns are debit/credit pairs under Opening, Transactions and Closing,
        // in the same order as indexes 0–5 of Dr6 and grand.
        var tb = new TB(rootName).Text("Particulars")
            .Amt("Debit", "Opening").Amt("Credit", "Opening")
            .Amt("Debit", "Transactions").Amt("Credit", "Transactions")
            .Amt("Debit", "Closing").Amt("Credit", "Closing");
        // Sums the six columns over every root subtree, or over every allowed ledger in the flat
        // case, for the Grand Total row and the closing card.
        var grand = new decimal[6];

        var groups = GroupIndex.From(c.AccountGroups, "parentGroupId");
        // Only groups whose name equals rootName are used as roots.
        var roots = groups.Roots(name => name == rootName);
        // Without groups, or without a group named rootName, the allowed ledgers are listed flat
        // at depth 0, sorted by ledgerName.
        if (groups.IsEmpty || roots.Count == 0)
        {
            // No hierarchy available: every ledger, flat.
            foreach (var ledger in lines.Where(l => c.AllowLedger(M.Ledger(l, "ledgerId", "ledgerName", "groupId"))).OrderBy(l => J.S(l, "ledgerName")))
            {
                var n = Dr6(ledger);
                for (var k = 0; k < 6; k++) grand[k] += n[k];
                tb.Row([J.S(ledger, "ledgerName"), n[0], n[1], n[2], n[3], n[4], n[5]], ReportRowKind.Detail, 0,
                    M.Ledger(ledger, "ledgerId", "ledgerName"));
            }
        }
        else
        {
            // Ledger lines are bucketed by groupId; lines without one are keyed by Guid.Empty.
            var byGroup = lines.GroupBy(l => J.G(l, "groupId") ?? Guid.Empty).ToDictionary(g => g.Key, g => g.ToList());
            // The root itself gets no group row. Walk emits its own ledgers at depth 0 and then
            // its child groups, while Subtree supplies the amounts added to grand.
            foreach (var root in roots)
            {
                var n = Subtree(root);
                for (var k = 0; k < 6; k++) grand[k] += n[k];
                Walk(root, 0);
            }

            // Recursively sums the six columns over this group's allowed ledgers and all
            // descendant groups. Nothing is cached, so each call recomputes the whole subtree.
            decimal[] Subtree(Guid id)
            {
                decimal[] total = [0, 0, 0, 0, 0, 0];
                // A group with no ledger lines ends up with null here, which the loop below treats
                // as empty.
                if (!byGroup.TryGetValue(id, out var onGroup)) onGroup = null;
                foreach (var l in onGroup ?? [])
                {
                    // The ledger reference includes groupId, so the context's filter also sees the
                    // ledger's group.
                    if (!c.AllowLedger(M.Ledger(l, "ledgerId", "ledgerName", "groupId"))) continue;
                    var n = Dr6(l);
                    for (var k = 0; k < 6; k++) total[k] += n[k];
                }
                foreach (var child in groups.Children(id))
                {
                    var n = Subtree(child);
                    for (var k = 0; k < 6; k++) total[k] += n[k];
                }
                return total;
            }
            // Emits rows depth-first. The group's allowed ledgers come first at the current depth.
            // Each child then gets a Group row with its Subtree totals, followed by that child's
            // own rows one level deeper.
            void Walk(Guid id, int depth)
            {
                foreach (var l in byGroup.GetValueOrDefault(id) ?? [])
                {
                    if (!c.AllowLedger(M.Ledger(l, "ledgerId", "ledgerName", "groupId"))) continue;
                    var n = Dr6(l);
                    tb.Row([J.S(l, "ledgerName"), n[0], n[1], n[2], n[3], n[4], n[5]], ReportRowKind.Detail, depth, M.Ledger(l, "ledgerId", "ledgerName"));
                }
                foreach (var child in groups.Children(id))
                {
                    var n = Subtree(child);
                    tb.Row([groups.Name(child), n[0], n[1], n[2], n[3], n[4], n[5]], ReportRowKind.Group, depth);
                    Walk(child, depth + 1);
                }
            }
        }
        tb.Total(["Grand Total", grand[0], grand[1], grand[2], grand[3], grand[4], grand[5]]);
        tb.Condensed();
        // The closing card combines the closing debit and credit totals; "Nil" is shown when
        // Fmt.Bal returns empty text.
        return One(tb.Done("Ledger-balance based: every ledger under " + rootName +
            " (with its sub-groups) and its closing balance. It can differ from Outstanding Bills, which only counts vouchers entered with a bill reference."),
            Card("Closing Balance", Fmt.Bal(grand[4], grand[5]) is { Length: > 0 } b ? b : "Nil"));

        (decimal, decimal, decimal, decimal, decimal, decimal) Bal(JsonElement l)
        {
            var (od, oc, dd, dc, cb, side) = (J.D(l, "openingDebit"), J.D(l, "openingCredit"), J.D(l, "debitMovement"), J.D(l, "creditMovement"),
                J.D(l, "closingBalance"), J.Side(l, "closingBalanceType"));
            // Splits the single closing amount by side: "Cr" puts it in the sixth slot, and any
            // other side puts it in the fifth. Every value is clamped to at least zero. Example:
            // closingBalance 500 with "Cr" gives (…, 0, 500), and with "Dr" gives (…, 500, 0).
            var cdr = side == "Cr" ? 0 : Math.Max(0, cb); return (Math.Max(0, od), Math.Max(0, oc), Math.Max(0, dd), Math.Max(0, dc), cdr, side == "Cr" ? Math.Max(0, cb) : 0);
        }
        // Turns the tuple into an array so the callers can index and loop over the six columns.
        decimal[] Dr6(JsonElement l) { var (a, b, cD, cc, e, f) = Bal(l); return [a, b, cD, cc, e, f]; }
    }

    private static TabulatedReport AccountGroupAgeing(JsonElement r)
    {
        var bucketLabels = J.Strings(r, "bucketLabels");
        // Root group up front; "Ageing" when none was delivered.
        var tb = new TB(J.S(r, "rootAccountGroupName") is { Length: > 0 } root ? root : "Ageing").Text("Ledger").Text("Group");
        // There is one balance column per bucket label, in delivered order, followed by Total
        // Outstanding.
        foreach (var label in bucketLabels) tb.Bal(label);
        tb.Bal("Total Outstanding");
        // Holds a running netted sum per bucket column, indexed like bucketLabels.
        var buckets = new decimal[bucketLabels.Count];

        foreach (var l in J.A(r, "lines"))
        {
            var cells = new List<object?> { J.S(l, "ledgerName"), J.S(l, "groupName") };
            var byLabel = J.A(l, "buckets").ToList();
            for (var i = 0; i < bucketLabels.Count; i++)
            {
                // Buckets are matched by label rather than position, so buckets that arrive out of
                // order or incomplete still land in the right columns. A missing label yields a
                // default JsonElement, whose ValueKind is Undefined, so it counts as 0.
                var b = byLabel.FirstOrDefault(x => J.S(x, "label") == bucketLabels[i]);
                // Credit amounts are negated so the bucket totals net debits against credits.
                // Example: 100 Dr and 40 Cr in the same bucket add up to 60.
                var amount = b.ValueKind == JsonValueKind.Object ? J.D(b, "amount") * (J.Side(b, "balanceType") == "Cr" ? -1 : 1) : 0;
                buckets[i] += amount;
                cells.Add(Fmt.Bal(amount));
            }
            // The last cell uses the line's own totalAmount and side rather than a sum of its
            // buckets.
            cells.Add(Fmt.Bal(J.D(l, "totalAmount"), J.Side(l, "totalBalanceType")));
            tb.Row(cells.ToArray(), ReportRowKind.Detail, 0, M.Ledger(l, "ledgerId", "ledgerName"));
        }
        // Grand total: the netted bucket totals (debits in, credits out), then the debit/credit totals.
        var grand = new List<object?> { "Grand Total", null };
        grand.AddRange(buckets.Select(b => (object?)Fmt.Bal(b)));
        // The final grand cell is built from the result's totalDebit and totalCredit, not from the
        // netted bucket sums.
        grand.Add(Fmt.Bal(J.D(r, "totalDebit"), J.D(r, "totalCredit")));
        tb.Row(grand.ToArray(), ReportRowKind.Total);
        return One(tb.Done(), Money("Total Debit", J.D(r, "totalDebit")), Money("Total Credit", J.D(r, "totalCredit")));
    }

    // ---- Movements (ledger / group / month) -----------------------------------------------
    private static TabulatedReport LedgerMovement(JsonElement r)
    {
        var tb = new TB("Ledger Movement").Text("Ledger").Text("Group").Bal("Opening").Amt("Debit").Amt("Credit").Bal("Closing");
        // Only the movement columns are accumulated. Opening and closing balances carry sides and
        // are left blank in the total row.
        var d = 0m; var c = 0m;
        foreach (var l in J.A(r, "lines"))
        {
            d += J.D(l, "debitMovement"); c += J.D(l, "creditMovement");
            tb.Row([J.S(l, "ledgerName"), J.S(l, "groupName"), Fmt.Bal(J.D(l, "openingBalance"), J.Side(l, "openingBalanceType")),
                    J.D(l, "debitMovement"), J.D(l, "creditMovement"), Fmt.Bal(J.D(l, "closingBalance"), J.Side(l, "closingBalanceType"))],
                ReportRowKind.Detail, 0, M.Ledger(l, "ledgerId", "ledgerName"));
        }
        // Cells follow the header order, so d and c fall under Debit and Credit and the Group,
        // Opening and Closing cells stay empty.
        tb.Total(["Total", null, null, d, c, null]);
        return One(tb.Done("Pick a ledger (or an account group) and press Analysis (F6) for its month-wise summary, voucher types, the other side of its entries and the items bought / sold."),
            Money("Debit", d), Money("Credit", c), Card("Ledgers", J.A(r, "lines").Count().ToString("N0")));
    }

    private static TabulatedReport GroupMovement(JsonElement r)
    {
        var tb = new TB("Group Movement").Text("Account Group").Text("Under").Cnt("Ledgers").Text("Nature").Bal("Opening").Amt("Debit").Amt("Credit").Bal("Closing");
        var d = 0m; var c = 0m;
        foreach (var l in J.A(r, "lines"))
        {
            d += J.D(l, "debitMovement"); c += J.D(l, "creditMovement");
            // Only a null parent name becomes "Primary"; the ?? leaves an empty name unchanged.
            tb.Detail([J.S(l, "groupName"), J.S(l, "parentGroupName") ?? "Primary", J.I(l, "ledgerCount"), J.S(l, "nature"),
                Fmt.Bal(J.D(l, "openingBalance"), J.Side(l, "openingBalanceType")),
                J.D(l, "debitMovement"), J.D(l, "creditMovement"), Fmt.Bal(J.D(l, "closingBalance"), J.Side(l, "closingBalanceType"))]);
        }
        // Eight cells follow the header, with the debit and credit sums in the sixth and seventh
        // positions.
        tb.Total(["Total", null, null, null, null, d, c, null]);
        return One(tb.Done("Pick an account group and press Analysis (F6) for its month-wise summary, ledgers, voucher types, the other side of its entries and the items bought / sold."),
            Money("Debit", d), Money("Credit", c), Card("Groups", J.A(r, "lines").Count().ToString("N0")));
    }

    // ---- Sales study ----------------------------------------------------------------------
    private static TabulatedReport SalesStudy(JsonElement r, LayoutContext c, bool ledgerWise)
    {
        var months = J.Strings(r, "monthLabels");
        // monthLabels fixes the number of month columns; monthlyTotals may be shorter or longer.
        var totals = J.Numbers(r, "monthlyTotals");
        var tb = new TB(ledgerWise ? "Ledger-wise" : "Group-wise").Text(ledgerWise ? "Ledger" : "Particulars");
        // Only the ledger-wise layout has a Group column, which is why its total row has an extra
        // null cell.
        if (ledgerWise) tb.Text("Group");
        foreach (var m in months) tb.Amt(m);
        tb.Amt("Total");

        if (ledgerWise)
        {
            foreach (var l in J.A(r, "ledgers"))
            {
                var cells = new List<object?> { J.S(l, "ledgerName"), J.S(l, "groupName") };
                var amounts = J.Numbers(l, "monthlyAmounts");
                // Month arrays are padded with 0 or cut to months.Count, so every row has exactly
                // that many month cells. Example: 12 labels and 10 amounts give two trailing
                // zeros.
                for (var i = 0; i < months.Count; i++) cells.Add(i < amounts.Count ? amounts[i] : 0m);
                // The Total column uses the ledger's delivered total rather than a sum of its
                // month cells.
                cells.Add(J.D(l, "total"));
                tb.Row(cells.ToArray(), ReportRowKind.Detail, 0, M.Ledger(l, "ledgerId", "ledgerName"));
            }
            var grand = new List<object?> { "Total", null };
            for (var i = 0; i < months.Count; i++) grand.Add(i < totals.Count ? totals[i] : 0m);
            grand.Add(J.D(r, "grandTotal"));
            tb.Row(grand.ToArray(), ReportRowKind.Total);
        }
        else
        {
            // Indented tree from the local group snapshot: each group nested under its parent, every total in
            // month columns. Without a snapshot the delivered group lines are listed flat.
            var groups = GroupIndex.From(c.AccountGroups, "parentGroupId");
            // ToDictionary throws when two group lines share an accountGroupId, including two
            // lines that both lack one and map to Guid.Empty.
            var leafMonthly = J.A(r, "groups").ToDictionary(
                g => J.G(g, "accountGroupId") ?? Guid.Empty,
                g => g);
            var leafLedgers = J.A(r, "ledgers")
                .GroupBy(l => J.G(l, "accountGroupId") ?? Guid.Empty)
                .ToDictionary(g => g.Key, g => g.ToList());
            // Caches each group's monthly subtree sum so Rollup computes every group only once
            // across all the Walk calls.
            var memo = new Dictionary<Guid, decimal[]>();
            if (groups.IsEmpty)
            {
                // No hierarchy: the delivered group lines, flat.
                foreach (var g in leafMonthly.Values)
                {
                    var cells = new List<object?> { J.S(g, "groupName") };
                    var amounts = J.Numbers(g, "monthlyAmounts");
                    for (var i = 0; i < months.Count; i++) cells.Add(i < amounts.Count ? amounts[i] : 0m);
                    cells.Add(J.D(g, "total"));
                    tb.Row(cells.ToArray(), ReportRowKind.Group);
                }
            }
            else
            {
                // Roots are the groups with no parent that the context allows, ordered by name and
                // each walked from depth 0.
                foreach (var rootId in groups.AllIds.Where(id => groups.Parent(id) == null)
                    .Where(id => c.AllowGroup(new AllowedRef(id, groups.Name(id)))).OrderBy(groups.Name))
                    Walk(rootId, 0);
            }
            // The grand row takes monthlyTotals and grandTotal from the result, not from the tree
            // sums.
            var grand = new List<object?> { "Grand Total" };
            for (var i = 0; i < months.Count; i++) grand.Add(i < totals.Count ? totals[i] : 0m);
            grand.Add(J.D(r, "grandTotal"));
            tb.Row(grand.ToArray(), ReportRowKind.Total);
            tb.Condensed();

            // Subtree rollup: this group's own lines, then all its descendants' — built bottom-up (each group visited once).
            decimal[] Rollup(Guid id)
            {
                if (memo.TryGetValue(id, out var cached)) return cached;
                // A group's sum is its delivered group line (if any), plus its ledger lines, plus
                // its children's rollups. Context filters are not applied here, so a group row's
                // totals include ledgers and child groups that Walk may hide.
                var sum = new decimal[months.Count];
                if (leafMonthly.TryGetValue(id, out var own))
                {
                    var a = J.Numbers(own, "monthlyAmounts");
                    for (var i = 0; i < months.Count; i++) sum[i] += i < a.Count ? a[i] : 0m;
                }
                foreach (var l in leafLedgers.GetValueOrDefault(id) ?? [])
                {
                    var a = J.Numbers(l, "monthlyAmounts");
                    for (var i = 0; i < months.Count; i++) sum[i] += i < a.Count ? a[i] : 0m;
                }
                foreach (var child in groups.Children(id))
                {
                    var a = Rollup(child);
                    for (var i = 0; i < months.Count; i++) sum[i] += a[i];
                }
                // Stores the array in memo before returning it, so later calls for the same id
                // return this same array.
                return memo[id] = sum;
            }
            void Walk(Guid id, int depth)
            {
                var sum = Rollup(id);
                var total = 0m;
                foreach (var v in sum) total += v;
                // Each group row holds the name, the monthly subtree sums, and their sum as the
                // Total column.
                tb.Row([groups.Name(id), .. sum.Select(v => (object?)v), total], ReportRowKind.Group, depth);
                // Child groups the context lets through, by name.
                foreach (var child in c.WalkChildren(id, groups.Children, new HashSet<Guid> { id }).OrderBy(xc => groups.Name(xc.ChildId)))
                    Walk(child.ChildId, depth + 1);
                // Ledger lines sit under their group, after the sub-group subtrees.
                foreach (var l in leafLedgers.GetValueOrDefault(id) ?? [])
                {
                    // This report's ledgers carry accountGroupId, so the ledger reference is built
                    // from that field instead of groupId.
                    if (!c.AllowLedger(M.Ledger(l, "ledgerId", "ledgerName", "accountGroupId"))) continue;
                    var a = J.Numbers(l, "monthlyAmounts");
                    var lc = new List<object?> { J.S(l, "ledgerName") };
                    for (var i = 0; i < months.Count; i++) lc.Add(i < a.Count ? a[i] : 0m);
                    lc.Add(J.D(l, "total"));
                    // Ledgers are indented one level below their group, on the same level as its
                    // sub-groups.
                    tb.Row(lc.ToArray(), ReportRowKind.Detail, depth + 1, M.Ledger(l, "ledgerId", "ledgerName"));
                }
            }
        }
        return One(tb.Done(), Money("Grand Total", J.D(r, "grandTotal")));
    }

    // ---- Statistics / Ratio analysis ------------------------------------------------------
    private static TabulatedReport Statistics(JsonElement r)
    {
        var voucherTb = new TB("Voucher Types").Text("Voucher Type").Cnt("Vouchers");
        // Rows are sorted by count, highest first, with ties broken by voucher type name.
        foreach (var s in J.A(r, "voucherTypeStats").OrderByDescending(s => J.I(s, "count")).ThenBy(s => J.S(s, "voucherTypeName")))
            voucherTb.Row([J.S(s, "voucherTypeName"), J.I(s, "count")], ReportRowKind.Detail);
        // The total comes from totalVouchers in the result, not from a sum of the rows.
        voucherTb.Total(["Total Vouchers", J.I(r, "totalVouchers")]);

        // The masters table always has the same eight rows, each read from the masterStats object.
        var ms = J.O(r, "masterStats");
        var masterTb = new TB("Masters").Text("Master Account Type").Cnt("Count");
        masterTb.Detail(["Groups (Account Groups)", J.I(ms, "accountGroupsCount")]);
        masterTb.Detail(["Ledgers (Ledger Accounts)", J.I(ms, "ledgersCount")]);
        masterTb.Detail(["Stock Groups", J.I(ms, "stockGroupsCount")]);
        masterTb.Detail(["Stock Items", J.I(ms, "stockItemsCount")]);
        masterTb.Detail(["Locations / Godowns", J.I(ms, "godownsCount")]);
        masterTb.Detail(["Voucher Types", J.I(ms, "voucherTypesCount")]);
        masterTb.Detail(["Units of Measure", J.I(ms, "unitsCount")]);
        masterTb.Detail(["Bill of Materials (BOM Formulas)", J.I(ms, "bomsCount")]);

        return Many([voucherTb.Done(), masterTb.Done()],
            Card("Total Vouchers", Fmt.Cnt(J.I(r, "totalVouchers"))),
            Card("Ledgers", Fmt.Cnt(J.I(ms, "ledgersCount"))),
            Card("Stock Items", Fmt.Cnt(J.I(ms, "stockItemsCount"))));
    }

    private static TabulatedReport RatioAnalysis(JsonElement r)
    {
        // Principal groups: balances on the group's normal side; working capital = Current Assets − Current Liabilities.
        var principal = new TB("Principal Groups").Text("Particulars").Text("Amount");
        // Zero gives empty text. Otherwise the absolute amount is followed by the normal side when
        // v ≥ 0, or by the opposite side when v is negative. Example: GroupBal(-250, "Cr") gives
        // Fmt.AmtZero(250) followed by " Dr".
        string GroupBal(decimal v, string normal) => v == 0 ? "" : Fmt.AmtZero(Math.Abs(v)) + " " + (v >= 0 ? normal : (normal == "Dr" ? "Cr" : "Dr"));
        void Group(string label, string value) => principal.Row([label, value], ReportRowKind.Group);
        Group("Working Capital", Fmt.AmtZero(J.D(r, "workingCapital")));
        // This explanatory row sits at depth 1 under Working Capital and has no amount.
        principal.Row(["(Current Assets − Current Liabilities)", null], ReportRowKind.Detail, 1);
        principal.Detail(["Cash-in-hand", GroupBal(J.D(r, "cashInHand"), "Dr")]);
        principal.Detail(["Bank Accounts", GroupBal(J.D(r, "bankAccounts"), "Dr")]);
        principal.Detail(["Bank OD A/c", GroupBal(J.D(r, "bankOdAc"), "Cr")]);
        // The debtors and creditors rows add the amount due till today in parentheses after the
        // balance.
        principal.Detail(["Sundry Debtors", GroupBal(J.D(r, "sundryDebtorsBalance"), "Dr") + "  (due till today " + Fmt.AmtZero(J.D(r, "sundryDebtorsDueTillToday")) + ")"]);
        principal.Detail(["Sundry Creditors", GroupBal(J.D(r, "sundryCreditorsBalance"), "Cr") + "  (due till today " + Fmt.AmtZero(J.D(r, "sundryCreditorsDueTillToday")) + ")"]);
        principal.Detail(["Sales Accounts", GroupBal(J.D(r, "salesAccounts"), "Cr")]);
        principal.Detail(["Purchase Accounts", GroupBal(J.D(r, "purchaseAccounts"), "Dr")]);
        principal.Detail(["Stock-in-hand", GroupBal(J.D(r, "stockInHand"), "Dr")]);
        principal.Detail(["Nett Profit", GroupBal(J.D(r, "netProfit"), "Cr")]);
        // Any " : 1" that Fmt.Ratio produces is removed, so the turnover rows show only the
        // figure.
        principal.Detail(["Wkg. Capital Turnover", Fmt.Ratio(J.DN(r, "workingCapitalTurnoverRatio")).Replace(" : 1", "")]);
        principal.Detail(["Inventory Turnover", Fmt.Ratio(J.DN(r, "inventoryTurnoverRatio")).Replace(" : 1", "")]);

        var ratios = new TB("Principal Ratios").Text("Ratio").Text("Value").Text("Basis");
        ratios.Detail(["Current Ratio", Fmt.Ratio(J.DN(r, "currentRatio")), "Current Assets : Current Liabilities"]);
        ratios.Detail(["Quick Ratio", Fmt.Ratio(J.DN(r, "quickRatio")), "Current Assets − Stock-in-hand : Current Liabilities"]);
        ratios.Detail(["Debt/Equity Ratio", Fmt.Ratio(J.DN(r, "debtEquityRatio")), "Loans (Liability) : Capital Account + Nett Profit"]);
        ratios.Detail(["Gross Profit %", Fmt.Pct(J.DN(r, "grossProfitPercent")), ""]);
        ratios.Detail(["Nett Profit %", Fmt.Pct(J.DN(r, "netProfitPercent")), ""]);
        ratios.Detail(["Operating Cost %", Fmt.Pct(J.DN(r, "operatingCostPercent")), "as percentage of Sales Accounts"]);
        // A null value shows "—"; otherwise the days are formatted with "0", with no decimals.
        ratios.Detail(["Recv. Turnover in days", J.DN(r, "receivableTurnoverInDays") is { } d ? $"{d:0} days" : "—", "payment performance of Debtors"]);
        ratios.Detail(["Return on Investment %", Fmt.Pct(J.DN(r, "returnOnInvestmentPercent")), "Nett Profit / Capital Account + Nett Profit"]);
        ratios.Detail(["Return on Wkg. Capital %", Fmt.Pct(J.DN(r, "returnOnWorkingCapitalPercent")), "Nett Profit / Working Capital"]);
        ratios.Detail(["Stock Turnover Ratio", Fmt.Ratio(J.DN(r, "stockTurnoverRatio")).Replace(" : 1", ""), "Cost of Sales / Average Stock"]);

        // cr is nullable, and `cr is < 1` is false for null, so a missing ratio gets the Positive
        // tone. The Quick Ratio card behaves the same way.
        var cr = J.DN(r, "currentRatio"); var np = J.D(r, "netProfit");
        // Balance-sheet figures are dated asOfDate, while sales, profit and turnover cover
        // fromDate through asOfDate.
        return Many([principal.Done($"Balance Sheet figures as on {Fmt.Date(J.Dt(r, "asOfDate"))}; sales, profit and turnover for {Fmt.Period(J.Dt(r, "fromDate"), J.Dt(r, "asOfDate"))}."), ratios.Done()],
            Card("Current Ratio", Fmt.Ratio(cr), cr is < 1 ? SummaryTone.Negative : SummaryTone.Positive),
            Card("Quick Ratio", Fmt.Ratio(J.DN(r, "quickRatio")), J.DN(r, "quickRatio") is < 1 ? SummaryTone.Negative : SummaryTone.Positive),
            Money("Working Capital", J.D(r, "workingCapital"), SummaryTone.Neutral),
            Money("Nett Profit", np, np < 0 ? SummaryTone.Negative : SummaryTone.Positive));
    }

    // ---- Cash flow MIS --------------------------------------------------------------------
    private static TabulatedReport CashFlow(JsonElement r)
    {
        var tb = new TB("Cash Flow").Text("Month").Amt("Inflow").Amt("Outflow").Amt("Nett Flow");
        foreach (var m in J.A(r, "months"))
            tb.Row([J.S(m, "monthLabel"), J.D(m, "inflow"), J.D(m, "outflow"), J.D(m, "netFlow")],
                ReportRowKind.Detail, 0, M.Month(m), alert: J.D(m, "netFlow") < 0);
        // The grand totals come from the result's totals, not from summing the month rows.
        tb.Total(["Grand Total", J.D(r, "totalInflow"), J.D(r, "totalOutflow"), J.D(r, "totalNetFlow")]);
        // The Nett Flow card is Negative only below zero; a zero flow is shown with the Positive
        // tone.
        return One(tb.Done("Movement through Cash-in-Hand and Bank Accounts ledgers. Double-click a month for its Cash Flow Summary."),
            Money("Total Inflow", J.D(r, "totalInflow"), SummaryTone.Positive),
            Money("Total Outflow", J.D(r, "totalOutflow"), SummaryTone.Negative),
            Money("Nett Flow", J.D(r, "totalNetFlow"), J.D(r, "totalNetFlow") < 0 ? SummaryTone.Negative : SummaryTone.Positive));
    }
}
