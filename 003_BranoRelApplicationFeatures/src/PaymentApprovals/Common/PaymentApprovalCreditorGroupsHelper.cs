using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.PaymentApprovals.Common;

/// <summary>
/// Works on an in-memory list of groups, so the caller must pass every group that might lie under
/// the roots.
/// </summary>
public static class PaymentApprovalCreditorGroupsHelper
{
    /// <summary>
    /// Expands the root groups with all descendant sub-groups (closure) via an
    /// in-memory parent-child map, so a single query can return ledgers at
    /// any depth under the root.
    /// </summary>
    public static HashSet<Guid> ExpandWithSubGroups(
        IReadOnlyCollection<Guid> rootGroupIds,
        IReadOnlyList<AccountGroup> allGroups)
    {
        // Groups with no parent are roots and never appear as children. Only parent-to-child links
        // are indexed.
        var childrenOf = allGroups
            .Where(g => g.ParentGroupId.HasValue)
            .GroupBy(g => g.ParentGroupId!.Value)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Id).ToList());

        var visited = new HashSet<Guid>();
        var stack = new Stack<Guid>(rootGroupIds);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            // The visited check ends a branch it has seen before, so a cycle or a repeated root
            // cannot loop forever or return duplicates.
            if (!visited.Add(current)) continue;
            if (childrenOf.TryGetValue(current, out var children))
            {
                foreach (var child in children) stack.Push(child);
            }
        }
        // The result includes the roots themselves, even a root id that matches no group.
        return visited;
    }
}
