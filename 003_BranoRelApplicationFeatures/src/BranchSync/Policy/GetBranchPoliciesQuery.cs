namespace BranoRel.Application.Features.BranchSync.Policy;

using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;

/// <summary>
/// Every branch and its Policy, and which one is HQ. This is the one place the
/// app will read another branch's policy — BranchWorkContext can't, it only
/// ever knows the caller's own branch — so it uses AllBranches deliberately.
/// Returning *which* branch is HQ is required, not a leak: every consumer needs
/// it to decide "am I HQ", and keeping that check here means one place to get
/// right instead of a copy of the HQ query in every gate.
///
/// Respects BranchScope for reading (a wrong answer tells you nothing — what
/// you may do is decided for you at write time).
/// </summary>
public sealed record GetBranchPoliciesQuery(Guid CompanyId)
    : IRequest<List<BranchPolicyDto>>, ICompanyScopedRequest;

public sealed class GetBranchPoliciesQueryHandler
    : IRequestHandler<GetBranchPoliciesQuery, List<BranchPolicyDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;

    public GetBranchPoliciesQueryHandler(IApplicationDbContext db, ICurrentUserService user)
    { _db = db; _user = user; }

    public async Task<List<BranchPolicyDto>> Handle(GetBranchPoliciesQuery request, CancellationToken ct)
    {
        // A null result means no branch restriction; otherwise only the listed branch ids are
        // returned.
        var allowed = await BranchScope.AllowedAsync(_db, _user, request.CompanyId, ct);

        // HQ sorts first, then by branch code, so callers can take the first entry as headquarters
        // when it is visible.
        var rows = await _db.Branches.AsNoTracking()
            .Where(b => b.CompanyId == request.CompanyId && b.IsActive)
            .OrderByDescending(b => b.IsHeadquarters)
            .ThenBy(b => b.BranchCode)
            .Select(b => new { b.Id, b.BranchCode, b.BranchName, b.IsHeadquarters, b.PolicyJson })
            .ToListAsync(ct);

        // Scope filtering runs in memory after the query, so every active branch row of the
        // company is loaded before it is trimmed.
        return rows
            .Where(r => allowed is null || allowed.Contains(r.Id))
            .Select(r => new BranchPolicyDto(r.Id, r.BranchCode, r.BranchName, r.IsHeadquarters,
                                             BranchPolicy.FromJson(r.PolicyJson)))
            .ToList();
    }
}
