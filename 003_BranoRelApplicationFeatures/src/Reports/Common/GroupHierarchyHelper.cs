namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Walks the group tree in memory, for report endpoints that accumulate per-group.
/// </summary>
/// <remarks>
/// The caller passes the company's full group list and gets back the requested group plus
/// every descendant.
/// </remarks>
public static class GroupHierarchyHelper
{
    /// <summary>The requested account group and every group beneath it. Never empty.</summary>
    public static HashSet<Guid> AccountGroupAndDescendants(
        IReadOnlyCollection<Domain.Entities.Accounting.AccountGroup> allGroups,
        Guid rootGroupId)
        => AndDescendants(allGroups, rootGroupId, g => g.Id, g => g.ParentGroupId);

    /// <summary>The requested stock group and every group beneath it. Never empty.</summary>
    public static HashSet<Guid> StockGroupAndDescendants(
        IReadOnlyCollection<Domain.Entities.Inventory.StockItemGroup> allGroups,
        Guid rootGroupId)
        => AndDescendants(allGroups, rootGroupId, g => g.Id, g => g.ParentGroupId);

    /// <summary>
    /// Generic over the group type so account and stock groups share one walk; the two delegates
    /// supply the id and parent link.
    /// </summary>
    private static HashSet<Guid> AndDescendants<T>(
        IReadOnlyCollection<T> allGroups,
        Guid rootGroupId,
        Func<T, Guid> idOf,
        Func<T, Guid?> parentIdOf)
    {
        // The root is always in the result, even when no group in the list has that id, so the set
        // is never empty.
        var result = new HashSet<Guid> { rootGroupId };
        var frontier = new Queue<Guid>();
        frontier.Enqueue(rootGroupId);

        // Breadth-first over the in-memory list. A parent chain can be deeper than one level
        // (group > group > group), so this walks transitively.
        while (frontier.Count > 0)
        {
            var currentId = frontier.Dequeue();
            // Each dequeue rescans the whole list, so the cost grows with groups times
            // descendants.
            var children = allGroups.Where(g => parentIdOf(g) == currentId).Select(idOf);

            foreach (var childId in children)
            {
                // Add returns false for an id already seen, so a cycle in the parent links cannot
                // loop forever and no child is queued twice.
                if (result.Add(childId))
                {
                    frontier.Enqueue(childId);
                }
            }
        }

        return result;
    }
}
