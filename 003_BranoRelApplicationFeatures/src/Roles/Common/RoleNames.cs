/*
 * Finds soft-deleted roles whose name matches the trimmed name, ignoring case. It calls
 * ReleaseNameForReuse on each one and saves once. IgnoreQueryFilters lets the query reach rows
 * that global filters would exclude.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Identity;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Roles.Common;

public static class RoleNames
{
    public static async Task FreeFromDeletedRolesAsync(IApplicationDbContext db, string name, CancellationToken ct)
    {
        var lowered = name.Trim().ToLower();
        var deleted = await db.Roles.IgnoreQueryFilters()
            .Where(r => r.IsDeleted && r.Name.ToLower() == lowered)
            .ToListAsync(ct);

        if (deleted.Count == 0)
            return;

        foreach (var role in deleted)
            role.ReleaseNameForReuse();

        await db.SaveChangesAsync(ct);
    }
}
