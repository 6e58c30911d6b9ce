using BranoRel.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Routes;

/// <summary>
/// Resolves the «debtors-equivalent» account groups for the routes feature:
/// groups under the company's sundry-debtors group tree.
/// </summary>
public static class DebtorLedgers
{
    /// <summary>
    /// Matched after trimming and ignoring case, so " sundry debtors " counts; any of these names
    /// seeds the walk, even several at once.
    /// </summary>
    private static readonly string[] DebtorGroupNames = { "Sundry Debtors", "Debtors", "Customers" };

    /// <summary>
    /// Returns the set of AccountGroup ids that count as debtor-equivalent for the
    /// company: group(s) whose name matches the sundry-debtors set, PLUS every
    /// descendant of those groups (sub-groups such as "Export Debtors" under
    /// "Sundry Debtors"). Empty set when the company has no debtor-named group.
    /// </summary>
    public static async Task<HashSet<Guid>> GroupIdsAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // All company groups load in one query, so the descendant walk runs in memory without a
        // round trip per level.
        var groups = await db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId })
            .ToListAsync(ct);

        var set = new HashSet<Guid>();

        // Seed: every group whose name matches a debtor group name.
        var frontier = new Queue<Guid>(groups
            .Where(g => DebtorGroupNames.Any(n =>
                string.Equals(n, g.Name?.Trim(), StringComparison.OrdinalIgnoreCase)))
            .Select(g => g.Id));
        foreach (var id in frontier) set.Add(id);

        // Walk the parent-link tree (self-referential) to include all descendants.
        while (frontier.Count > 0)
        {
            var current = frontier.Dequeue();
            // Set.Add returning false skips groups already seen, so a parent-link cycle or a group
            // reached twice never loops or enqueues again.
            foreach (var g in groups.Where(g => g.ParentGroupId == current))
                if (set.Add(g.Id)) frontier.Enqueue(g.Id);
        }

        return set;
    }
}
