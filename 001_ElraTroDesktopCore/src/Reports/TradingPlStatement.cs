namespace ElraTro.Desktop.Core.Reports;

/// <summary>
/// The trading half of the Profit &amp; Loss statement: the stock rows, the four direct
/// sections, gross profit, the three indirect sections with the group-cost peel, net profit,
/// and the two margin ratios — shaped as the flat <see cref="TradingPlRow"/> list
/// the statement renders. One flat list, not a tree of its own: the rows nest by
/// <see cref="TradingPlRow.Level"/>.
/// </summary>
public static class TradingPlStatement
{
    public static readonly Guid PurchaseHead = new("6a7f1c00-0000-4000-8000-000000000001");
    public static readonly Guid DirectExpenseHead = new("6a7f1c00-0000-4000-8000-000000000002");
    public static readonly Guid SalesHead = new("6a7f1c00-0000-4000-8000-000000000003");
    public static readonly Guid DirectIncomeHead = new("6a7f1c00-0000-4000-8000-000000000004");
    public static readonly Guid IndirectIncomeHead = new("6a7f1c00-0000-4000-8000-000000000005");
    public static readonly Guid IndirectExpenseHead = new("6a7f1c00-0000-4000-8000-000000000006");
    public static readonly Guid GroupCostHead = new("6a7f1c00-0000-4000-8000-000000000007");

    /// <summary>Ids of the seven section heads.</summary>
    public static IReadOnlyList<Guid> HeadIds { get; } = [
        PurchaseHead, DirectExpenseHead, SalesHead, DirectIncomeHead,
        IndirectIncomeHead, IndirectExpenseHead, GroupCostHead,
    ];

    public static List<TradingPlRow> Build(
        IReadOnlyList<PlFigures> columns,
        IEnumerable<AccountGroupInfo> groups,
        Func<Guid, int, bool> isExpanded,
        IReadOnlyCollection<Guid>? groupCostLedgers = null)
    {
        var groupList = groups.ToList();
        // Duplicate group ids keep the first row, so a repeated id cannot make the dictionary
        // throw.
        var byId = groupList.GroupBy(g => g.Id).ToDictionary(g => g.Key, g => g.First());

        // Name of a group's root group, cached. Sections match a word in it:
        // any root named like "Purchase Accounts" is a purchase.
        var rootNames = new Dictionary<Guid, string>();
        // Walks parent links up to the topmost known group; a missing parent, a self-parent or an
        // unknown parent ends the walk. The 64-hop cap stops a parent cycle from looping forever.
        // An id not in the groups gives an empty name, which matches no section word.
        string RootName(Guid groupId)
        {
            if (rootNames.TryGetValue(groupId, out var name)) return name;
            var cur = "";
            var id = groupId;
            for (var hop = 0; hop < 64 && byId.TryGetValue(id, out var row); hop++)
            {
                cur = row.Name;
                var pid = row.ParentGroupId;
                if (pid is null || pid == Guid.Empty || pid == id || !byId.ContainsKey(pid.Value)) break;
                id = pid.Value;
            }
            return rootNames[groupId] = cur;
        }
        bool Word(PlLine l, string word) =>
            RootName(l.GroupId).Contains(word, StringComparison.OrdinalIgnoreCase);

        // A caller's set is used as is; any other collection is copied into a hash set so the
        // per-line lookups stay cheap. Null means no ledger is peeled into group cost.
        ISet<Guid> groupCost = groupCostLedgers as ISet<Guid>
            ?? new HashSet<Guid>(groupCostLedgers ?? []);
        var n = columns.Count;
        var rows = new List<TradingPlRow>();

        // — Opening stock, one figure per column.
        rows.Add(new TradingPlRow("stock:opening", "Opening Stock", TradingPlRowKind.Stock, 0,
            Col(c => c.OpeningStock)));

        // — The sections. Each row carries values + total + kind;
        // the statement renders them. An empty section still lists its head.
        void Section(string key, string label, Guid headId, Func<PlFigures, IEnumerable<PlLine>> lines, Func<PlFigures, decimal> total)
        {
            // One pass per column, not per cell.
            var byCol = columns.Select(c => lines(c).ToList()).ToList();
            var hasChildren = byCol.Any(l => l.Count > 0);
            // A head with no lines in any column is never expanded, so isExpanded is only asked
            // about heads that can open.
            var expanded = hasChildren && isExpanded(headId, 0);
            rows.Add(new TradingPlRow(key, label, TradingPlRowKind.Head, 0, Col(total), LedgerId: null, GroupId: headId, CanExpand: hasChildren, IsExpanded: expanded));
            if (!expanded) return;

            // Lines merge by ledger and group across columns: a ledger under one group in every
            // column becomes one row with a value per column, and a column where it has no line
            // keeps zero.
            var leaves = new Dictionary<(Guid, Guid), (string Name, decimal[] V)>();
            for (var i = 0; i < n; i++)
                foreach (var l in byCol[i])
                {
                    if (!leaves.TryGetValue((l.LedgerId, l.GroupId), out var e))
                        leaves[(l.LedgerId, l.GroupId)] = e = (l.LedgerName, new decimal[n]);
                    e.V[i] += l.Amount;
                }
            // The statement's own box is the section head, so a lone head that just
            // repeats the section's label is dropped and its contents stand directly under it.
            var tree = AccountTree.Build(groupList,
                leaves.Select(kv => new AccountTreeLine(kv.Key.Item1, kv.Value.Name, kv.Key.Item2, null, kv.Value.V)), n);
            // Only a single non-collector root whose trimmed name equals the label, ignoring case,
            // is flattened; its children and ledgers move up to level 1.
            if (tree.Count == 1 && !tree[0].IsLeafGroup && string.Equals(tree[0].GroupName.Trim(), label, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var child in tree[0].Children) Walk(child, 1);
                foreach (var l in tree[0].Ledgers) Ledger(l, tree[0].GroupId, 1);
            }
            else
            {
                foreach (var node in tree) Walk(node, 1);
            }

            // A ledger with an empty id gets no TailId.
            void Ledger(AccountTreeLedger l, Guid groupId, int level) => rows.Add(new TradingPlRow(
                $"{key}:l:{l.LedgerId}", l.LedgerName, TradingPlRowKind.Leaf, level,
                l.Values.Select(v => (decimal?)v).ToArray(), l.LedgerId == Guid.Empty ? null : l.LedgerId, GroupId: groupId));

            void Walk(AccountTreeNode node, int level)
            {
                // A collector group is shown as its first ledger's row under the group's name and
                // values, and it never expands.
                if (node.IsLeafGroup)
                {
                    // Collector: the ledger row wears the group's name, one level in.
                    var l = node.Ledgers[0];
                    rows.Add(new TradingPlRow($"{key}:l:{l.LedgerId}", node.GroupName, TradingPlRowKind.Leaf, level,
                        node.Values.Select(v => (decimal?)v).ToArray(), l.LedgerId == Guid.Empty ? null : l.LedgerId, GroupId: node.GroupId));
                    return;
                }
                var hasKids = node.Children.Count + node.Ledgers.Count > 0;
                var exp = hasKids && isExpanded(node.GroupId, level);
                rows.Add(new TradingPlRow($"{key}:g:{node.GroupId}", node.GroupName,
                    TradingPlRowKind.Group, level, node.Values.Select(v => (decimal?)v).ToArray(), LedgerId: null, GroupId: node.GroupId, CanExpand: hasKids, IsExpanded: exp));
                if (!exp) return;
                foreach (var child in node.Children) Walk(child, level + 1);
                foreach (var l in node.Ledgers) Ledger(l, node.GroupId, level + 1);
            }
        }

        // One value per column.
        decimal?[] Col(Func<PlFigures, decimal> pick) =>
            columns.Select(c => (decimal?)pick(c)).ToArray();

        // Section totals: the remainder sections are what is left of the figure's total,
        // so purchase + direct expenses = DirectExpenseTotal.
        decimal PurchaseOf(PlFigures c) => SumOf(PurchaseLines(c));
        // Direct expenses minus the purchase lines, so the two sections add back to
        // DirectExpenseTotal. For example, a total of 1000 with 700 on purchase roots gives 300
        // here.
        decimal MaterialsOf(PlFigures c) => c.DirectExpenseTotal - SumOf(PurchaseLines(c));
        decimal GoodsSoldOf(PlFigures c) => SumOf(GoodsSoldLines(c));
        // Likewise, sales plus this remainder equals DirectIncomeTotal.
        decimal DirectIncomeOf(PlFigures c) => c.DirectIncomeTotal - SumOf(GoodsSoldLines(c));
        // Indirect expenses minus the group-cost ledgers; with GroupCostOf the two add back to
        // IndirectExpenseTotal.
        decimal MateriallyOf(PlFigures c) => c.IndirectExpenseTotal - SumOf(GroupCostLines(c));
        decimal GroupCostOf(PlFigures c) => SumOf(GroupCostLines(c));

        // Row order is the statement order: opening stock, direct sections, closing stock, gross
        // profit, indirect sections, net profit, then the ratios.
        Section("purchase", "Purchase Accounts", PurchaseHead, PurchaseLines, PurchaseOf);
        Section("de", "Direct Expenses", DirectExpenseHead, ExpenseLines, MaterialsOf);
        Section("sales", "Sales Accounts", SalesHead, GoodsSoldLines, GoodsSoldOf);
        Section("di", "Direct Incomes", DirectIncomeHead, IncomeLines, DirectIncomeOf);

        rows.Add(new TradingPlRow("stock:closing", "Closing Stock", TradingPlRowKind.Stock, 0,
            Col(c => c.ClosingStock)));
        rows.Add(new TradingPlRow("gp", "Gross Profit / (Loss)", TradingPlRowKind.Result, 0,
            Col(c => c.GrossProfit), LedgerId: null, GroupId: null));

        Section("ii", "Indirect Incomes", IndirectIncomeHead, c => c.IndirectIncomes, c => c.IndirectIncomeTotal);
        Section("ie", "Indirect Expenses", IndirectExpenseHead, IndirectMateriallyLines, MateriallyOf);
        Section("gc", "Group Cost", GroupCostHead, GroupCostLines, GroupCostOf);

        rows.Add(new TradingPlRow("np", "Net Profit / (Loss)", TradingPlRowKind.Result, 0,
            Col(c => c.NetProfit)));

        static decimal SumOf(IEnumerable<PlLine> lines) => lines.Sum(l => l.Amount);
        // A line is a purchase when its root group name contains "purchase", and a sale when it
        // contains "sales"; the other lines fall into the expense or income sections.
        IEnumerable<PlLine> PurchaseLines(PlFigures c) => c.DirectExpenses.Where(l => Word(l, "purchase"));
        IEnumerable<PlLine> ExpenseLines(PlFigures c) => c.DirectExpenses.Where(l => !Word(l, "purchase"));
        IEnumerable<PlLine> GoodsSoldLines(PlFigures c) => c.DirectIncomes.Where(l => Word(l, "sales"));
        IEnumerable<PlLine> IncomeLines(PlFigures c) => c.DirectIncomes.Where(l => !Word(l, "sales"));
        IEnumerable<PlLine> GroupCostLines(PlFigures c) => c.IndirectExpenses.Where(l => groupCost.Contains(l.LedgerId));
        IEnumerable<PlLine> IndirectMateriallyLines(PlFigures c) => c.IndirectExpenses.Where(l => !groupCost.Contains(l.LedgerId));

        // — Margins: each column's profit as a percentage of its direct incomes.
        decimal?[] Margin(Func<PlFigures, decimal> profit) => columns.Select(c =>
            (decimal?)FinancialFigures.MarginPercent(profit(c), c.DirectIncomeTotal)).ToArray();
        // Both margins divide by the whole DirectIncomeTotal, not by the sales section alone.
        rows.Add(new TradingPlRow("gp:pct", "Gross Profit % on Sales", TradingPlRowKind.Ratio, 0, Margin(c => c.GrossProfit)));
        rows.Add(new TradingPlRow("np:pct", "Net Profit % on Sales", TradingPlRowKind.Ratio, 0, Margin(c => c.NetProfit)));

        return rows;
    }

    /// <summary>
    /// Month boundaries within the range, capped at <paramref name="max"/> columns.
    /// </summary>
    public static List<(DateOnly From, DateOnly To)> Months(DateOnly from, DateOnly to, int max = 24)
    {
        var list = new List<(DateOnly From, DateOnly To)>();
        // A reversed range gives no columns.
        if (to < from) return list;
        var cursor = from;
        while (cursor <= to && list.Count < max)
        {
            // Every column after the first starts on the 1st; the first starts on from's own day,
            // and the last is clipped to to. For example, 15 Jan to 10 Mar gives 15–31 Jan, Feb,
            // and 1–10 Mar.
            var end = new DateOnly(cursor.Year, cursor.Month, DateTime.DaysInMonth(cursor.Year, cursor.Month));
            var part = end < to ? end : to;
            list.Add((cursor, part));
            cursor = end.AddDays(1);
        }
        return list;
    }

    /// <summary>
    /// A month column's header — "Jan-26", suffixed with its days, e.g. "(15-31)",
    /// when the column is not a whole month.
    /// </summary>
    public static string MonthHeader(DateOnly from, DateOnly to)
    {
        var name = from.ToString("MMM-yy", System.Globalization.CultureInfo.InvariantCulture);
        // A partial first or last month gets its day span, e.g. "Jan-26 (15-31)".
        return from.Day != 1 || to.Day != DateTime.DaysInMonth(to.Year, to.Month)
            ? $"{name} ({from.Day}-{to.Day})"
            : name;
    }
}
