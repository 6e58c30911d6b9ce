using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Domain.Entities.Inventory;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AddOns.Targets;

/// <summary>
/// Per-month average material rates, scoped by the monthly target's category. A target
/// can reference one stock item directly, a stock group (with its sub-groups), or only
/// a category name that is matched loosely against groups and items; each overrides the
/// material's raw rate. Use <see cref="RateFor"/> or <see cref="TargetRate"/> over maps
/// loaded with <see cref="LoadAsync"/> for a range, or <see cref="Build"/> from targets
/// already in hand.
/// </summary>
public sealed class MaterialCostResolver
{
    /// <summary>
    /// Keyed by MonthKey, then by stock item id. Each target month holds only the items its target
    /// resolved to, so items outside that map fall back to their own rate.
    /// </summary>
    private readonly Dictionary<int, Dictionary<Guid, decimal>> _ratesByMonth;

    private MaterialCostResolver(Dictionary<int, Dictionary<Guid, decimal>> ratesByMonth)
        => _ratesByMonth = ratesByMonth;

    /// <summary>
    /// Months counted from year zero, so a month range is a plain integer range. For example, March
    /// 2024 gives 2024*12 + 2 = 24290, and December 2023 gives 24287.
    /// </summary>
    private static int MonthKey(int year, int month) => year * 12 + (month - 1);

    /// <summary>An item's own material cost per unit — weighted-average purchase rate,
    /// else the opening rate. The fallback when no target covers its month/category.</summary>
    public static decimal FallbackRate(StockItem item)
        => item.PurchaseRate > 0 ? item.PurchaseRate : item.OpeningStockRate;

    /// <summary>Per-item-per-month material rate over a pre-loaded map.</summary>
    public decimal RateFor(StockItem item, DateOnly date)
        => TargetRate(item.Id, date) ?? FallbackRate(item);

    /// <summary>The target average rate for an item in a month, or null when no
    /// target covers it — lets a pure cost lookup skip its stock-item load.</summary>
    public decimal? TargetRate(Guid stockItemId, DateOnly date)
        => _ratesByMonth.TryGetValue(MonthKey(date.Year, date.Month), out var month)
            && month.TryGetValue(stockItemId, out var rate) && rate > 0
            ? rate
            : null;

    /// <summary>Loads the resolver for one company and inclusive date range — only
    /// the months actually covered by a target — for the callers that already hold (and
    /// traverse) their stock items and groups.</summary>
    public static async Task<MaterialCostResolver> LoadAsync(
        IApplicationDbContext db, Guid companyId, DateOnly from, DateOnly to,
        IReadOnlyCollection<StockItem> stockItems,
        IReadOnlyCollection<StockItemGroup> stockGroups, CancellationToken ct)
    {
        // The query below repeats MonthKey's formula inline so the month filter runs in the
        // database. If MonthKey changes, change the query to match.
        var fromKey = MonthKey(from.Year, from.Month);
        var toKey = MonthKey(to.Year, to.Month);
        var targets = await db.MonthlyTargets.AsNoTracking()
            .Include(t => t.Items)
            .Where(t => t.CompanyId == companyId
                && (t.Year * 12 + t.Month - 1) >= fromKey
                && (t.Year * 12 + t.Month - 1) <= toKey)
            .ToListAsync(ct);
        return Build(targets, stockItems, stockGroups);
    }

    /// <summary>Builds the per-month map from explicit targets and the catalogue they're
    /// matched against — the db-free core that <see cref="LoadAsync"/> wraps.</summary>
    public static MaterialCostResolver Build(
        IEnumerable<MonthlyTarget> targets,
        IReadOnlyCollection<StockItem> stockItems,
        IReadOnlyCollection<StockItemGroup> stockGroups)
    {
        var ratesByMonth = new Dictionary<int, Dictionary<Guid, decimal>>();
        foreach (var target in targets)
        {
            var map = new Dictionary<Guid, decimal>();
            // Ordering by ascending priority makes higher-priority writes land last. A stock-item
            // target (3) therefore overwrites a group target (2) for the same id, and a group
            // target overwrites a fuzzy name match (1).
            foreach (var (ti, (ids, _)) in target.Items
                // A zero target rate means "no target" (e.g. a manual add with no value),
                // not "make this free" — leave those items on their per-item fallback.
                .Where(ti => ti.AvgCostRate > 0)
                .Select(ti => (ti, Resolve(ti, stockItems, stockGroups)))
                .Where(x => x.Item2.Ids.Count > 0)
                .OrderBy(x => x.Item2.Priority))
                foreach (var id in ids) map[id] = ti.AvgCostRate; // specific beats the whole category
            // When two targets share a month, the later one replaces the earlier map entirely
            // rather than merging with it.
            ratesByMonth[MonthKey(target.Year, target.Month)] = map;
        }
        return new MaterialCostResolver(ratesByMonth);
    }

    /// <summary>
    /// The stock items a target maps to. Priority: a specific stock item (3, that
    /// item plus its same-named duplicates) → a specific stock group (2, every item in it
    /// and its sub-groups) → a fuzzy legacy-name match (1, the group or items
    /// found by <see cref="TargetCategoryMatcher"/>, else items with exactly that name).
    /// More stock-specific targets overwrite less specific ones.
    /// </summary>
    private static (HashSet<Guid> Ids, int Priority) Resolve(MonthlyTargetItem ti,
        IReadOnlyCollection<StockItem> stockItems, IReadOnlyCollection<StockItemGroup> stockGroups)
    {
        // The trimmed name drives the exact-name matches only. The matcher calls below receive the
        // untrimmed name and trim it themselves.
        var name = ti.ItemCategoryName.Trim();
        if (ti.StockItemId is { } stockItemId)
        {
            // The item itself plus every stock item sharing its name — covers duplicates,
            // branch copies, and variants still pending consolidation.
            return (stockItems
                .Where(s => s.Id == stockItemId || s.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(s => s.Id).ToHashSet(), 3);
        }
        // Only reached when no stock item is set. A stock item id therefore wins over a group id
        // on the same target item.
        if (ti.StockItemGroupId is { } groupId)
            return (ItemsOfGroup(groupId, stockItems, stockGroups), 2);

        // Neither id is set, so matching falls back to the name: a loosely matched group first,
        // then items by name.
        var group = TargetCategoryMatcher.FindMatchingGroup(ti.ItemCategoryName, stockGroups);
        if (group is not null) return (ItemsOfGroup(group.Id, stockItems, stockGroups), 1);

        var matched = TargetCategoryMatcher.FindMatchingItems(ti.ItemCategoryName, stockItems);
        if (matched.Count > 0) return (matched.Select(s => s.Id).ToHashSet(), 1);

        // Last resort: every stock item whose trimmed name equals the category name.
        return (stockItems.Where(s => s.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
            .Select(s => s.Id).ToHashSet(), 1);
    }

    /// <summary>IDs of every stock item that falls under `groupId`, including descendants
    /// down the group tree — and any other item sharing one of those
    /// items' names, so the target still applies to duplicates / branch copies /
    /// variants that are still waiting on a consolidation pass.</summary>
    private static HashSet<Guid> ItemsOfGroup(Guid groupId,
        IReadOnlyCollection<StockItem> stockItems, IReadOnlyCollection<StockItemGroup> stockGroups)
    {
        // Breadth-first walk down ParentGroupId links. Add returns false for a group already seen,
        // so a cycle in the group tree cannot loop forever.
        var groupIds = new HashSet<Guid> { groupId };
        var queue = new Queue<Guid>();
        queue.Enqueue(groupId);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var g in stockGroups.Where(g => g.ParentGroupId == current))
                if (groupIds.Add(g.Id)) queue.Enqueue(g.Id);
        }

        var inGroup = stockItems.Where(s => s.ItemGroupId.HasValue && groupIds.Contains(s.ItemGroupId.Value)).ToList();
        var ids = inGroup.Select(s => s.Id).ToHashSet();
        // Match the in-group items by name to pull in their duplicates
        var names = inGroup.Select(s => s.Name.Trim().ToLowerInvariant()).ToHashSet();
        // Name comparison here is trimmed and lower-cased, so an item in an unrelated group with
        // the same name also receives this group's rate.
        foreach (var s in stockItems.Where(s => names.Contains(s.Name.Trim().ToLowerInvariant())))
            ids.Add(s.Id);
        return ids;
    }
}
