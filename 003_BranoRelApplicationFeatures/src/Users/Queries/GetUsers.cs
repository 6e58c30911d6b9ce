/*
 * Lists the users the caller may manage, with role and company names resolved. It loads all users,
 * untracked and ordered by full name, together with their roles and company links. It also builds
 * id-to-name maps for roles and companies. Filtering happens in memory through
 * UserAccessRules.CanManage, which is given a super-user flag computed from each user's role
 * names. Each user's company list is narrowed by UserAccessRules.VisibleCompanies before mapping
 * to UserDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Users.Common;
using BranoRel.Application.Features.Users.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Users.Queries;

public record GetUsersQuery : IRequest<IReadOnlyList<UserDto>>;

public class GetUsersQueryHandler : IRequestHandler<GetUsersQuery, IReadOnlyList<UserDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetUsersQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<IReadOnlyList<UserDto>> Handle(GetUsersQuery request, CancellationToken cancellationToken)
    {
        // Both Includes are needed because UserRoles and CompanyAccess are read in memory later.
        // The FullName order is preserved by the later Where and Select.
        var users = await _db.Users
            .AsNoTracking()
            .Include(u => u.UserRoles)
            .Include(u => u.CompanyAccess)
            .OrderBy(u => u.FullName)
            .ToListAsync(cancellationToken);

        // A role id missing from this map becomes an empty string for the super-user check and
        // "(unknown role)" for display.
        var roleNames = await _db.Roles.Select(r => new { r.Id, r.Name })
            .ToDictionaryAsync(r => r.Id, r => r.Name, cancellationToken);
        // A company id missing from this map is shown as "(unknown company)" rather than throwing.
        var companyNames = await _db.Companies.Select(c => new { c.Id, c.Name })
            .ToDictionaryAsync(c => c.Id, c => c.Name, cancellationToken);

        // The caller only sees users they could themselves manage. See UserAccessRules.CanManage.
        return users
            .Where(u => UserAccessRules.CanManage(_currentUser, u,
                UserAccessRules.IsSuperUser(u, u.UserRoles.Select(ur => roleNames.GetValueOrDefault(ur.RoleId, string.Empty)))))
            .Select(u => new UserDto(
                u.Id,
                u.FullName,
                u.Email,
                u.IsActive,
                u.IsEmailVerified,
                u.IsLockedOut,
                u.LastLoginAtUtc,
                u.UserRoles.Select(ur => new UserRoleSummaryDto(ur.RoleId, roleNames.GetValueOrDefault(ur.RoleId, "(unknown role)"))).ToList(),
                UserAccessRules.VisibleCompanies(_currentUser, u.CompanyAccess.Select(ca => ca.CompanyId))
                    .Select(id => new UserCompanyAccessSummaryDto(id, companyNames.GetValueOrDefault(id, "(unknown company)"))).ToList(),
                u.PhoneNumber,
                u.SecurityQuestion,
                u.PartyLedgerId))
            .ToList();
    }
}
