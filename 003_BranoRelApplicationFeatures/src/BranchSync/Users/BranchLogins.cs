/*
 * Lists a company's user-to-branch role assignments, limited to the branches the current user may
 * see. The handler gets the allowed branch set from BranchScope, loads the company's logins joined
 * with role names, then filters by branch in memory.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Entities.MultiBranch;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Users;

public sealed record BranchLoginInput(Guid BranchId, Guid RoleId);

public sealed record GetBranchLoginsQuery(Guid CompanyId) : IRequest<List<BranchLoginDto>>, ICompanyScopedRequest;

public sealed class GetBranchLoginsQueryHandler : IRequestHandler<GetBranchLoginsQuery, List<BranchLoginDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;

    public GetBranchLoginsQueryHandler(IApplicationDbContext db, ICurrentUserService user)
    {
        _db = db;
        _user = user;
    }

    public async Task<List<BranchLoginDto>> Handle(GetBranchLoginsQuery request, CancellationToken ct)
    {
        // A null result means no branch restriction; otherwise it holds the permitted branch IDs.
        var allowed = await BranchScope.AllowedAsync(_db, _user, request.CompanyId, ct);
        // The inner join drops any login whose RoleId has no matching role.
        var rows = await _db.BranchLogins.AsNoTracking()
            .Join(_db.Roles.AsNoTracking(), l => l.RoleId, r => r.Id,
                (l, r) => new { l, r })
            .Where(x => x.l.CompanyId == request.CompanyId)
            .Select(x => new { x.l.UserId, x.l.BranchId, x.l.RoleId, x.r.Name })
            .ToListAsync(ct);
        // Branch filtering runs after ToListAsync, so every company row is loaded first.
        return rows
            .Where(x => allowed == null || allowed.Contains(x.BranchId))
            .Select(r => new BranchLoginDto(r.UserId, r.BranchId, r.RoleId, r.Name))
            .ToList();
    }
}

public sealed record SetUserBranchLoginsCommand(
    Guid CompanyId, Guid UserId, IReadOnlyList<BranchLoginInput> Logins
) : IRequest<List<BranchLoginDto>>, ICompanyScopedRequest;
