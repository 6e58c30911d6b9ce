/*
 * Updates a group company's name and membership: it loads the tracked group and its member rows,
 * checks the name and requested companies through GroupCompanyRules, reconciles the rows to the
 * validated list, saves once and returns the freshly loaded detail.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Groups;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.GroupCompanies;

public class UpdateGroupCompanyCommandHandler : IRequestHandler<UpdateGroupCompanyCommand, GroupCompanyDetailDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public UpdateGroupCompanyCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<GroupCompanyDetailDto> Handle(
        UpdateGroupCompanyCommand request, CancellationToken cancellationToken)
    {
        // Loaded with tracking so the Rename below is persisted by SaveChangesAsync; a missing id
        // or one that is not a group is reported as not found.
        var group = await _db.Companies.FirstOrDefaultAsync(
                c => c.Id == request.GroupId && c.IsGroup, cancellationToken)
            ?? throw new NotFoundException("Group company", request.GroupId);

        await GroupCompanyRules.EnsureNameFreeAsync(_db, request.Name, group.Id, cancellationToken);

        // Fetched before validation because the current member ids are passed to
        // ValidateMembersAsync, and tracked so sort order changes and removals are saved.
        var currentMembers = await _db.GroupCompanyMembers
            .Where(m => m.GroupCompanyId == group.Id)
            .ToListAsync(cancellationToken);

        var validCompanyIds = await GroupCompanyRules.ValidateMembersAsync(
            _db, _currentUser, request.CompanyIds, group.Id,
            currentMembers.Select(m => m.CompanyId).ToHashSet(),
            cancellationToken);

        group.Rename(request.Name);

        // Maps each validated id to its list position, e.g. [A, B, C] gives A→0, B→1, C→2, which
        // becomes the sort order.
        var targetOrder = validCompanyIds
            .Select((id, index) => (id, index))
            .ToDictionary(x => x.id, x => x.index);

        // Mutate existing join rows in place (positions) and drop the ones that left the
        // selection.
        foreach (var member in currentMembers)
        {
            if (targetOrder.TryGetValue(member.CompanyId, out var sortOrder))
                member.SetSortOrder(sortOrder);
            else
                _db.GroupCompanyMembers.Remove(member);
        }

        // Built from the rows loaded earlier, so only ids absent from the old membership get a new
        // row.
        var currentMemberIds = currentMembers.Select(m => m.CompanyId).ToHashSet();

        foreach (var (memberId, sortOrder) in targetOrder)
        {
            if (!currentMemberIds.Contains(memberId))
                _db.GroupCompanyMembers.Add(new GroupCompanyMember(group.Id, memberId, sortOrder));
        }

        await _db.SaveChangesAsync(cancellationToken);

        return await GroupCompanyDetailLoader.LoadAsync(_db, group.Id, cancellationToken);
    }
}
