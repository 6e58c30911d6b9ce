using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Groups;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Shared loader for a single group company and its resolved members. Kept internal to
/// this feature: mutation handlers reload through it, resolving each member's name by
/// joining the member rows to the companies.
/// </summary>
internal static class GroupCompanyDetailLoader
{
    public static async Task<GroupCompanyDetailDto> LoadAsync(
        IApplicationDbContext db,
        Guid groupId,
        CancellationToken ct)
    {
        // Only rows flagged as groups match, so an ordinary company's id throws NotFound instead
        // of returning an empty group.
        var group = await db.Companies.AsNoTracking()
                .Where(c => c.Id == groupId && c.IsGroup)
                .Select(c => new { c.Id, c.Name })
                .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Group company", groupId);

        // The inner join drops member rows whose company no longer exists. Name breaks ties
        // between equal sort orders, so the output order stays stable.
        var members = await db.GroupCompanyMembers.AsNoTracking()
            .Join(
                db.Companies.AsNoTracking(),
                m => m.CompanyId,
                c => c.Id,
                (m, c) => new { m, c })
            .Where(x => x.m.GroupCompanyId == groupId)
            .OrderBy(x => x.m.SortOrder)
            .ThenBy(x => x.c.Name)
            .Select(x => new GroupCompanyMemberDto(x.m.CompanyId, x.c.Name, x.m.SortOrder))
            .ToListAsync(ct);

        return new GroupCompanyDetailDto(group.Id, group.Name, members);
    }
}
