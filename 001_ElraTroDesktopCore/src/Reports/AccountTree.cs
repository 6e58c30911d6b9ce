using System.Text.RegularExpressions;

namespace ElraTro.Desktop.Core.Reports;
 
public record AccountGroupInfo(System.Guid Id, string Name, System.Guid? ParentGroupId); 
public record AccountTreeLine(System.Guid LedgerId, string LedgerName, System.Guid GroupId, string GroupName, decimal[] Values);

public sealed class AccountTreeLedger
{
    public System.Guid LedgerId { get; init; }
    public string LedgerName { get; init; } = string.Empty;
    public decimal[] Values { get; init; } = System.Array.Empty<decimal>();
}

public sealed class AccountTreeNode
{
    public System.Guid GroupId { get; init; }
    public string GroupName { get; set; } = string.Empty;
    public decimal[] Values { get; init; } = System.Array.Empty<decimal>();
    public System.Collections.Generic.List<AccountTreeNode> Children { get; } = new();
    public System.Collections.Generic.List<AccountTreeLedger> Ledgers { get; } = new();
    /// <summary>
    /// A group holding a single ledger of the same name can be shown as one row.
    /// </summary>
    public bool IsLeafGroup => Children.Count == 0 && Ledgers.Count == 1 && Ledgers[0].LedgerName == GroupName;
}

public static class AccountTree
{
    // Whitespace, punctuation and symbols are ignored when comparing names;
    // letters and digits are kept so "10/4-37/4-108" stays distinct from "...-38/1-108"
    private static readonly Regex NonWord = new Regex(@"[\s\p{P}\p{S}]", RegexOptions.Compiled);

    public static List<AccountTreeNode> Build(IEnumerable<AccountGroupInfo> groups, IEnumerable<AccountTreeLine> lines, int numValues)
    {
        // Duplicate group ids keep the first entry instead of throwing in ToDictionary.
        var groupById = groups.GroupBy(g => g.Id).ToDictionary(g => g.Key, g => g.First());
        var nodeById = new Dictionary<System.Guid, AccountTreeNode>();
        // Group ids whose node is being created further up the current Node call chain.
        var building = new HashSet<System.Guid>();
        // Returns the one node per group id, creating missing ancestors on the way. The name comes
        // from the group list first, then the line, then a placeholder; the empty id is labelled
        // as opening-balance difference.
        AccountTreeNode Node(System.Guid groupId, string? fallbackName, int depth = 0)
        {
            if (nodeById.TryGetValue(groupId, out var n)) return n;
            groupById.TryGetValue(groupId, out var g);
            n = new AccountTreeNode { GroupId = groupId,
                GroupName = g?.Name ?? fallbackName ?? (groupId == System.Guid.Empty ? "Difference in opening balances" : "(Unknown Group)"),
                Values = new decimal[numValues] };
            nodeById[groupId] = n;
            // A group naming itself as parent is not linked, and recursion stops at depth 64, so a
            // cyclic or very deep parent chain cannot overflow the stack. A parent that is still
            // being created further up the chain is not linked, so a cycle is broken once.
            building.Add(groupId);
            if (g?.ParentGroupId is { } pid && pid != groupId && depth < 64 && !building.Contains(pid))
                Node(pid, null, depth + 1).Children.Add(n);
            building.Remove(groupId);
            return n;
        }
        void SortNode(AccountTreeNode s)
        {
            s.Children.Sort((a, b) =>
            {
                // Listed Balance Sheet sub-groups come first in table order; all others share the
                // last rank and sort by name.
                var rank = SubGroupRank(a.GroupName).CompareTo(SubGroupRank(b.GroupName));
                return rank == 0 ? CompareNames(a.GroupName, b.GroupName) : rank;
            });
            s.Ledgers.Sort((a, b) => CompareNames(a.LedgerName, b.LedgerName));
            foreach (var ch in s.Children) SortNode(ch);
        }

        foreach (var line in lines)
        {
            var node = Node(line.GroupId, line.GroupName);
            // Ledger row
            node.Ledgers.Add(new AccountTreeLedger { LedgerId = line.LedgerId, LedgerName = line.LedgerName, Values = line.Values });
            // Roll up the values to every ancestor group
            AccountTreeNode? p = node;
            var hops = 0;
            // Roll-up stops after 64 hops even if parent links form a cycle; an ancestor that was
            // never created as a node ends the chain, so its totals stay out.
            while (p != null && hops++ < 64)
            {
                // Values beyond numValues or beyond the line's own array are ignored, so short or
                // long arrays never throw.
                for (var i = 0; i < numValues && i < line.Values.Length; i++) p.Values[i] += line.Values[i];
                p = groupById.TryGetValue(p.GroupId, out var g) && g.ParentGroupId is { } pid && nodeById.TryGetValue(pid, out var parent) && parent.Children.Contains(p) ? parent : null;
            }
        }

        // A node is a root when its group is unknown, has no parent, or it was never linked under
        // its parent node; every node reached through lines therefore appears somewhere in the result.
        var roots = nodeById.Values.Where(n => !(groupById.TryGetValue(n.GroupId, out var g) && g.ParentGroupId is { } pid && nodeById.TryGetValue(pid, out var par) && par.Children.Contains(n))).ToList();
        // Roots follow primary-group order; unmatched names rank 50, before the profit and loss
        // (998) and opening-difference (999) groups.
        roots.Sort((a, b) => { var rank = PrimaryOrder(a.GroupName).CompareTo(PrimaryOrder(b.GroupName)); return rank == 0 ? CompareNames(a.GroupName, b.GroupName) : rank; });
        foreach (var r in roots) SortNode(r);
        return roots;
    }

    // Lower-cased name without whitespace, punctuation and symbols
    private static string NameKey(string name) => NonWord.Replace(name.ToLowerInvariant(), "");

    // Names that differ only in ignored characters fall back to an ordinal,
    // case-sensitive comparison, so the order is deterministic and
    // culture-independent
    public static int CompareNames(string a, string b)
    {
        // "Bank-A" and "bank a" share the key "banka" and are then ordered ordinally.
        var c = string.Compare(NameKey(a), NameKey(b), System.StringComparison.Ordinal);
        return c != 0 ? c : string.Compare(a, b, System.StringComparison.Ordinal);
    }

    private static int PrimaryOrder(string name)
    {
        var n = name.Trim().ToLowerInvariant();
        // Checked before the prefixes so these two always sort last.
        if (n.Contains("difference in opening")) return 999;
        if (n.StartsWith("profit & loss") || n.StartsWith("profit and loss")) return 998;
        if (n.StartsWith("capital")) return 0;
        if (n.StartsWith("loan")) return 1;
        if (n.StartsWith("current liab")) return 2;
        if (n.StartsWith("fixed asset")) return 3;
        if (n.StartsWith("investment")) return 4;
        if (n.StartsWith("current asset") || n.StartsWith("stock-in-hand") || n.StartsWith("opening stock") || n.StartsWith("cash") || n.StartsWith("bank")) return 5;
        if (n.StartsWith("misc")) return 6;
        if (n.StartsWith("branch")) return 7;
        if (n.StartsWith("suspense")) return 8;
        if (n.StartsWith("sale")) return 9;
        if (n.StartsWith("purchase")) return 10;
        if (n.StartsWith("direct inc") || n.StartsWith("direct rev") || n.StartsWith("income (direct)")) return 11;
        if (n.StartsWith("direct exp") || n.StartsWith("expense (direct)")) return 12;
        if (n.StartsWith("indirect inc") || n.StartsWith("income (indirect)")) return 13;
        if (n.StartsWith("indirect exp") || n.StartsWith("expense (indirect)")) return 14;
        return 50;
    }

    // Within a group the printed Balance Sheet uses one universal sub-group order
    private static readonly string[] SubGroupOrder = { "bank od a/c", "secured loans", "unsecured loans", "duties & taxes", "provisions", "sundry creditors",
        "stock-in-hand", "opening stock", "deposits (asset)", "loans & advances (asset)", "sundry debtors", "cash-in-hand", "bank accounts" };
    private static int SubGroupRank(string name)
    {
        var i = System.Array.IndexOf(SubGroupOrder, name.Trim().ToLowerInvariant());
        // Unlisted names rank after every listed one.
        return i < 0 ? SubGroupOrder.Length : i;
    }

    // Convert a signed total into the Debits/Credits columns (positive = net debit),
    // rounded half away from zero
    public static (decimal Debit, decimal Credit) Net(decimal debit, decimal credit)
    {
        var d = System.Math.Round(debit - credit, 2, System.MidpointRounding.AwayFromZero);
        // Example: Net(100.005, 0) gives (100.01, 0); Net(50, 80) gives (0, 30); equal sides give
        // (0, 0).
        return d > 0 ? (d, 0) : d < 0 ? (0, -d) : (0, 0);
    }
}
