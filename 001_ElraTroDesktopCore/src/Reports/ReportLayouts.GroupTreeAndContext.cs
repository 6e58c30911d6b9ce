using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ElraTro.Desktop.Core.Reports;

public static partial class ReportLayouts
{
    // ------------------------------------------------------------ group tree

    /// <summary>
    /// Group/subgroup hierarchy index over the guid tree (groupID + parentID).
    /// Roots picks the topmost groups whose name matches.
    /// </summary>
    private sealed partial class GroupIndex
    {
        private readonly Dictionary<Guid, (string Name, Guid? Parent)> _g = new();
        private readonly Dictionary<Guid, List<Guid>> _children = new();

        public List<Guid> Roots(Func<string, bool> match)
        {
            // A set, so the ancestor walk below can test membership per step without rescanning
            // the whole index.
            var hits = _g.Where(kv => match(kv.Value.Name)).Select(kv => kv.Key).ToHashSet();
            // Keeps only the topmost matches: a hit with any matching ancestor is dropped, so a
            // matching subgroup under a matching group is not listed twice. Results are sorted by
            // name.
            return hits
                .Where(id => { var p = Parent(id); while (p.HasValue) { if (hits.Contains(p.Value)) return false; p = Parent(p.Value); } return true; })
                .OrderBy(Name).ToList();
        }

        /// <summary>
        /// The children of <paramref name="id"/> whose subtree holds at least one node of
        /// <paramref name="byNode"/>, by name.
        /// </summary>
        public IEnumerable<Guid> DescendantChildrenOf<T>(IReadOnlyDictionary<Guid, T> byNode, Guid id)
        {
            bool Holds(Guid n, int hop) => byNode.ContainsKey(n) || (hop < 64 && Children(n).Any(c => Holds(c, hop + 1)));
            return Children(id).Where(c => Holds(c, 0)).OrderBy(Name);
        }
    }

    /// <summary>
    /// Shared signature for layout builders: the report JSON plus the date and group context.
    /// </summary>
    private delegate TabulatedReport Builder(JsonElement root, LayoutContext ctx);
}

/// <summary>
/// Date range and group trees a layout builder reads alongside the report JSON.
/// </summary>
public sealed class LayoutContext
{
    public DateOnly? FromDate { get; init; }
    public DateOnly? ToDate { get; init; }
    public DateOnly? AsOfDate { get; init; }
    public JsonElement AccountGroups { get; init; }
    public JsonElement ItemGroups { get; init; }
    public JsonElement StockCategories { get; init; }

    /// <summary>The node a stock line without a category id is rolled up under.</summary>
    public Guid UncategorizedStockCategoryId { get; init; }

    /// <summary>The node a stock line without a group id is rolled up under.</summary>
    public Guid UngroupedStockGroupId { get; init; }

    /// <summary>
    /// Whether a ledger's row is shown. The context carries no ledger restriction, so every
    /// ledger is shown.
    /// </summary>
    internal bool AllowLedger(AllowedRef ledger) => true;

    /// <summary>
    /// Whether a group's subtree is shown. The context carries no group restriction, so every
    /// group is shown.
    /// </summary>
    internal bool AllowGroup(AllowedRef group) => true;

    /// <summary>
    /// The child groups of <paramref name="id"/> to walk into: those the context allows and that
    /// are not in <paramref name="visited"/> yet, each added to it, so a parent cycle is walked once.
    /// </summary>
    internal IEnumerable<(Guid ChildId, Guid ParentId)> WalkChildren(Guid id, Func<Guid, IReadOnlyList<Guid>> childrenOf, HashSet<Guid> visited)
    {
        foreach (var child in childrenOf(id))
            if (AllowGroup(new AllowedRef(child, null)) && visited.Add(child))
                yield return (child, id);
    }
}

/// <summary>A ledger or group as a layout's filter sees it: its id, name and (for a ledger) group.</summary>
internal sealed record AllowedRef(Guid? Id, string? Name, Guid? GroupId = null);
