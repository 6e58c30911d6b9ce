namespace BranoRel.Application.Features.Vouchers.Returns;

using BranoRel.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// One company's group hierarchy, in memory: name, parent and nature for every group.
/// Answers whether a group, or any of its parents, carries one of the given names.
/// </summary>
internal sealed class GroupTree
{
    private readonly Dictionary<Guid, (string Name, Guid? Parent, Domain.Enums.GroupNature Nature)> _groups;

    private GroupTree(Dictionary<Guid, (string, Guid?, Domain.Enums.GroupNature)> groups) => _groups = groups;

    public static async Task<GroupTree> LoadAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        var rows = await db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId, g.Nature })
            .ToListAsync(ct);
        // Group ids must be unique within the company, or building the map throws.
        return new GroupTree(rows.ToDictionary(r => r.Id, r => (r.Name, r.ParentGroupId, r.Nature)));
    }

    /// <summary>Does this group, or any of its parents, match one of <paramref name="names"/>?</summary>
    public bool IsUnder(Guid groupId, params string[] names)
    {
        Guid? current = groupId;
        // The walk stops after 32 steps, at a group missing from this company's map, or at a group
        // with no parent, so a parent loop can't spin forever.
        for (var i = 0; current is { } id && i < 32 && _groups.TryGetValue(id, out var node); i++)
        {
            // Names match ignoring case, and the group itself is tested before any parent.
            if (names.Any(n => string.Equals(n, node.Name, StringComparison.OrdinalIgnoreCase))) return true;
            current = node.Parent;
        }

        return false;
    }

    /// <summary>
    /// Null means the group is not in this company's tree.
    /// </summary>
    public Domain.Enums.GroupNature? NatureOf(Guid groupId)
        => _groups.TryGetValue(groupId, out var node) ? node.Nature : null;
}
