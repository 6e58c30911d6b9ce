using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Policy;

/// <summary>
/// What this branch is allowed to do locally, spelled out for its operator. Read by
/// the screens that would otherwise offer a choice the back-end is bound to refuse,
/// so the page can say "this one comes from head office" instead of inviting a save
/// that will come back rejected.
/// </summary>
public sealed record BranchMasterSettingsDto(
    bool IsBranch,
    string? BranchName,
    bool MastersFromHq,
    bool AllowCustomers,
    string Summary,
    bool UsersFromHq = false);

public sealed record GetBranchMasterSettingsQuery(Guid CompanyId)
    : IRequest<BranchMasterSettingsDto>, ICompanyScopedRequest;

public sealed class GetBranchMasterSettingsQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetBranchMasterSettingsQuery, BranchMasterSettingsDto>
{
    public async Task<BranchMasterSettingsDto> Handle(GetBranchMasterSettingsQuery request, CancellationToken ct)
    {
        // Only the first active identity for the company is read; when there is none, this install
        // is treated as not being a branch.
        var me = await db.BranchSyncIdentities.AsNoTracking()
            .Where(i => i.CompanyId == request.CompanyId && i.IsActive)
            .Select(i => new { i.BranchName, i.PolicyJson })
            .FirstOrDefaultAsync(ct);

        // Read across every active branch identity, not off `me`.
        var usersFromHq = await BranchPolicyStore.UsersFromHqAsync(db, ct);

        // A non-branch keeps its own masters, so customers are always allowed here while
        // UsersFromHq still reflects any active identity.
        if (me is null)
            return new BranchMasterSettingsDto(false, null, false, true,
                "Not a branch: masters are kept here.", usersFromHq);

        var policy = BranchPolicy.FromJson(me.PolicyJson);
        return new BranchMasterSettingsDto(
            IsBranch: true,
            BranchName: me.BranchName,
            MastersFromHq: policy.MastersFromHqOnly,
            AllowCustomers: !policy.MastersFromHqOnly || policy.AllowBranchCustomers,
            Summary: BranchPolicyText.Describe(me.PolicyJson),
            UsersFromHq: usersFromHq);
    }
}
