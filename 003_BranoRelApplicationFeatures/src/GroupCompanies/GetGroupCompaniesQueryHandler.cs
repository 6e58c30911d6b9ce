/*
 * Lists group companies with the names of their member companies. Group companies are loaded
 * ordered by name and narrowed to those the current user may access. Their ids then drive one
 * joined membership query, whose names are grouped in memory and attached to each summary.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Groups;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.GroupCompanies;

public class GetGroupCompaniesQueryHandler
    : IRequestHandler<GetGroupCompaniesQuery, IReadOnlyList<GroupCompanySummaryDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    public GetGroupCompaniesQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    { _db = db; _currentUser = currentUser; }

    public async Task<IReadOnlyList<GroupCompanySummaryDto>> Handle(
        GetGroupCompaniesQuery request, CancellationToken cancellationToken)
    {
        // 1) Grup firması olan ŞİRKET kayıtları.
        var groups = await _db.Companies.AsNoTracking()
            .Where(c => c.IsGroup).OrderBy(c => c.Name)
            .Select(c => new { c.Id, c.Name }).ToListAsync(cancellationToken);
        // Unauthenticated callers and users with all-company access keep every group, and the
        // filter runs in memory after loading.
        if (_currentUser.IsAuthenticated && !_currentUser.HasAllCompanyAccess)
            groups = groups.Where(c => _currentUser.HasAccessToCompany(c.Id)).ToList();

        var groupIds = groups.Select(g => g.Id).ToList();

        // 2) Üyelik.
        var members = await _db.GroupCompanyMembers.AsNoTracking()
            .Join(_db.Companies.AsNoTracking(),
                  m => m.CompanyId, c => c.Id,
                  (m, c) => new { m, c })
            .Where(x => groupIds.Contains(x.m.GroupCompanyId))
            .OrderBy(x => x.m.SortOrder).ThenBy(x => x.c.Name)
            .Select(x => new { x.m.GroupCompanyId, x.c.Name })
            .ToListAsync(cancellationToken);

        // GroupBy keeps the query's order within each group, so names stay sorted by SortOrder and
        // then by name.
        var namesByGroup = members.GroupBy(m => m.GroupCompanyId)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Name).ToList());

        return groups.Select(g =>
        {
            // A group with no members still appears, with a count of 0 and an empty list.
            var names = namesByGroup.TryGetValue(g.Id, out var n) ? n : new List<string>();
            return new GroupCompanySummaryDto(g.Id, g.Name, names.Count, names);
        }).ToList();
    }
}
