/*
 * Replaces one user's per-branch logins within a company and returns the resulting full set. The
 * handler loads the target user and checks that the caller may manage them. It refuses a non-empty
 * request when the user cannot be sent logins. It then checks that every named branch belongs to
 * the company and is not head office, that every role exists and may be assigned, and that each
 * branch is within the caller's branch scope. Omitted rows inside that scope are removed, new ones
 * added and changed roles updated, all in one SaveChangesAsync call.
 */
namespace BranoRel.Application.Features.BranchSync.Users;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.Users.Common;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

public sealed class SetUserBranchLoginsCommandHandler : IRequestHandler<SetUserBranchLoginsCommand, List<BranchLoginDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;

    public SetUserBranchLoginsCommandHandler(IApplicationDbContext db, ICurrentUserService user) { _db = db; _user = user; }

    public async Task<List<BranchLoginDto>> Handle(SetUserBranchLoginsCommand request, CancellationToken ct)
    {
        var target = await _db.Users.Include(u => u.CompanyAccess)
                         .FirstOrDefaultAsync(u => u.Id == request.UserId, ct)
                     ?? throw new NotFoundException("User", request.UserId);

        // The target's role names decide whether they count as a super user, which feeds the
        // manage check below.
        var roles = await _db.UserRoles.AsNoTracking()
            .Join(_db.Roles.AsNoTracking(), ur => ur.RoleId, r => r.Id, (ur, r) => new { ur.UserId, r.Name })
            .Where(x => x.UserId == target.Id).Select(x => x.Name).ToListAsync(ct);

        if (!UserAccessRules.CanManage(_user, target, UserAccessRules.IsSuperUser(target, roles)))
            throw new ForbiddenException("You cannot change this user.");

        var blocked = BranchLoginRules.CannotSendReason(target);
        // An empty Logins list passes even when blocked, so clearing every login stays possible
        // for such a user.
        if (blocked is not null && request.Logins.Count > 0)
            throw new ConflictException(blocked);

        var wanted = request.Logins.ToList();

        // The branches must be the tenant's own - the client's ids are a claim.
        var branchIds = wanted.Select(l => l.BranchId).ToList();
        var branches = await _db.Branches.AsNoTracking()
            .Where(b => b.CompanyId == request.CompanyId && branchIds.Contains(b.Id))
            .Select(b => new { b.Id, b.BranchCode, b.IsHeadquarters }).ToListAsync(ct);
        // FirstOrDefault over Guids yields Guid.Empty when every id was found. A branch of another
        // company is reported as not found rather than forbidden.
        var missingBranch = branchIds.FirstOrDefault(id => branches.All(b => b.Id != id));
        if (missingBranch != Guid.Empty) throw new NotFoundException(nameof(Branch), missingBranch);

        // A login at HQ is meaningless - HQ users sign in there already.
        var hq = branches.FirstOrDefault(b => b.IsHeadquarters);
        if (hq is not null) throw new ConflictException($"{hq.BranchCode} is the head office - HQ users sign in there already; pick a branch.");

        var roleIds = wanted.Select(l => l.RoleId).Distinct().ToList();
        var roleMap = await _db.Roles.AsNoTracking().Where(r => roleIds.Contains(r.Id)).Select(r => new { r.Id, r.Name }).ToListAsync(ct);
        // Same Guid.Empty convention as the branch check. Role ids were made distinct first, so
        // each is looked up once.
        var missingRole = roleIds.FirstOrDefault(id => roleMap.All(r => r.Id != id));
        if (missingRole != Guid.Empty) throw new NotFoundException(nameof(ApplicationRole), missingRole);

        // The caller must be allowed to assign every role named.
        UserAccessRules.EnsureCanAssign(_user, roleMap.Select(r => r.Name));

        // Branch scope: a write must name branches the caller is allowed. Null = all.
        var mine = await BranchScope.AllowedAsync(_db, _user, request.CompanyId, ct);
        // A null scope means the caller may act on all branches, so this check is skipped.
        if (mine is not null && branchIds.Any(b => !mine.Contains(b)))
            throw new ForbiddenException("You can only give logins at branches you have access to.");

        // Current set for this user in the company.
        var current = await _db.BranchLogins
            .Where(l => l.CompanyId == request.CompanyId && l.UserId == request.UserId).ToListAsync(ct);

        // Rows in the caller's scope that the request no longer names are deleted.
        foreach (var l in current.Where(l => mine == null || mine.Contains(l.BranchId))
                         .Where(l => wanted.All(w => w.BranchId != l.BranchId)))
            _db.BranchLogins.Remove(l);

        // Only rows that differ are touched: a branch with no row gets a new login, one with a
        // different role is updated, and one with the same role is left unchanged.
        foreach (var w in wanted)
        {
            var existing = current.FirstOrDefault(l => l.BranchId == w.BranchId);
            if (existing is null) _db.BranchLogins.Add(BranchLogin.Create(request.CompanyId, w.BranchId, request.UserId, w.RoleId));
            else if (existing.RoleId != w.RoleId) existing.SetRole(w.RoleId);
        }

        await _db.SaveChangesAsync(ct);

        // Return the user's FULL login set - including branches outside the
        // caller's scope they didn't send - so nothing hidden goes missing.
        var all = current.Where(l => mine is not null && !mine.Contains(l.BranchId))
            .Select(l => new BranchLoginInput(l.BranchId, l.RoleId))
            .Concat(wanted).ToList();

        // The result is the current rows outside the caller's scope plus the request's rows. For
        // example, with rows at A (out of scope) and B, and a request naming only C, the result is
        // A and C. When the scope is null, the result is just the request's rows.
        var allRoleIds = all.Select(l => l.RoleId).Distinct().ToList();
        var names = await _db.Roles.AsNoTracking().Where(r => allRoleIds.Contains(r.Id))
            .ToDictionaryAsync(r => r.Id, r => r.Name, ct);

        // A role id with no name found maps to an empty string rather than failing.
        return all.Select(l => new BranchLoginDto(request.UserId, l.BranchId, l.RoleId, names.GetValueOrDefault(l.RoleId) ?? "")).ToList();
    }
}
