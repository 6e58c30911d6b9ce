using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Policy;

/// <summary>
/// Reads and stores the policy held on the active branch sync identities.
/// </summary>
public static class BranchPolicyStore
{
    /// <summary>
    /// Whether users come from head office for any active branch identity.
    /// </summary>
    public static async Task<bool> UsersFromHqAsync(IApplicationDbContext db, CancellationToken ct)
    {
        // UsersFromHqOnly sits inside the policy JSON, so read the active policies
        // and look at each one.
        var policies = await db.BranchSyncIdentities.AsNoTracking()
            .Where(i => i.IsActive)
            .Select(i => i.PolicyJson)
            .ToListAsync(ct);
        // One active identity with UsersFromHqOnly is enough to make the result true.
        return policies.Any(p => BranchPolicy.FromJson(p).UsersFromHqOnly);
    }

    /// <summary>
    /// Returns false when there is no active identity or SetPolicy reports no change; changes are
    /// saved only when it returns true.
    /// </summary>
    public static async Task<bool> ApplyAsync(
        IApplicationDbContext db, Guid companyId, string? policyJson, CancellationToken ct)
    {
        var branch = await db.BranchSyncIdentities
            .FirstOrDefaultAsync(i => i.CompanyId == companyId && i.IsActive, ct);
        if (branch is null) return false;

        // Round-tripping through BranchPolicy stores the policy in its own JSON form, not the raw
        // text passed in.
        var json = BranchPolicy.FromJson(policyJson).ToJson();
        if (!branch.SetPolicy(json)) return false;

        await db.SaveChangesAsync(ct);
        return true;
    }
}
