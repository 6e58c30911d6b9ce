using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Policy;

/// <summary>
/// Which branches a user is allowed to act on, resolved from their grants.
///
/// A user with no grant rows is treated as company-wide, which is what every
/// user was before grants existed - the opposite conclusion from an empty set.
/// Anyone whose work belongs in one branch has a row, and everyone else keeps
/// access to all of them.
/// </summary>
public static class BranchScope
{
    /// <summary>The branch ids the current user may act on, or null when unrestricted.</summary>
    public static async Task<HashSet<Guid>?> AllowedAsync(
        IApplicationDbContext db, ICurrentUserService user, Guid companyId, CancellationToken ct)
    {
        // With no user id there are no grants to look up, and null means unrestricted.
        if (user?.UserId is not { } userId) return null;

        var grants = await db.UserBranchAccess.AsNoTracking()
            .Where(a => a.CompanyId == companyId && a.UserId == userId)
            .Select(a => a.BranchId)
            .ToListAsync(ct);

        // No grant rows means company-wide access (null), not access to nothing; any row limits
        // the user to exactly the granted branches.
        return grants.Count == 0 ? null : grants.ToHashSet();
    }

    /// <summary>Throws ForbiddenException when the user has no access to the branch.</summary>
    public static async Task EnsureAsync(
        IApplicationDbContext db, ICurrentUserService user, Guid companyId, Guid branchId,
        CancellationToken ct)
    {
        var allowed = await AllowedAsync(db, user, companyId, ct);
        // A null set passes every branch; only a non-null set that lacks this branch is refused.
        if (allowed is not null && !allowed.Contains(branchId))
            throw new ForbiddenException("You do not have access to this branch.");
    }
}
