using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>Authorization shared by the decision handlers: the HQ branch — vanished means "no HQ",
/// NEVER a silent "all" — and the user's allowed branches, null for callers able to see everything.</summary>
internal static class DecisionScope
{
    public static async Task<(Guid? HqId, HashSet<Guid>? Allowed)> LoadAsync(
        IApplicationDbContext db, ICurrentUserService? user, Guid companyId, Guid? branchId, CancellationToken ct)
    {
        // Null when the company has no HQ branch.
        var hqId = await db.Branches.AsNoTracking()
            .Where(b => b.CompanyId == companyId && b.IsHeadquarters).Select(b => (Guid?)b.Id)
            .FirstOrDefaultAsync(ct);
        HashSet<Guid>? allowed = null;
        // Null allowed means the user is unrestricted.
        if (user != null && await BranchScope.AllowedAsync(db, user, companyId, ct) is { } a)
            allowed = a.ToHashSet();

        // A requested branch outside the user's set is refused. Unrestricted callers may ask for
        // any branch.
        if (branchId is { } bid && allowed is not null && !allowed.Contains(bid))
            throw new ForbiddenException("You do not work with this branch.");
        return (hqId, allowed);
    }

    // A missing BranchId means enterprise-wide by design: historical rows and company-wide
    // back-office vouchers fall back to HQ, and with no HQ they stay in consolidated company scope.
    // Only restricted branch access excludes carriers whose effective branch is not allowed.
    public static bool Counts(Guid? voucherBranch, Guid? wanted, Guid? hqId, HashSet<Guid>? allowed)
    {
        // A voucher without a branch is attributed to HQ.
        var effectiveBranch = voucherBranch ?? hqId;
        if (wanted is { } b)
            return effectiveBranch == b || (voucherBranch == null && hqId == null);
        // Restricted users see vouchers whose effective branch is allowed, plus unbranched
        // vouchers when there is no HQ.
        return allowed == null || (effectiveBranch is { } eb && allowed.Contains(eb)) || (effectiveBranch == null);
    }

    /// <summary>Rupee rounding identical to the resolver's money rule.</summary>
    public static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
