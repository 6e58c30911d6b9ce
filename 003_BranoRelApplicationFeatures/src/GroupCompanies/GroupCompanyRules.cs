using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using BranoRel.Domain.Entities.Groups;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Shared rules for group companies: enough members, no nesting, no missing companies, no pasting
/// in someone else's firm, and a unique name.
/// </summary>
public static class GroupCompanyRules
{
    public const int MinCompanies = 2;
    public const int NameMax = 300;

    /// <summary>
    /// Checks a chosen list of member companies and returns them in the order given.
    ///
    /// `groupId` is the group being edited (null when creating a new one); a group may not list itself.
    /// `alreadyMembers` is the ids this group already holds; adding those again shouldn't demand the
    /// add-company permission.
    /// </summary>
    public static async Task<List<Guid>> ValidateMembersAsync(
        IApplicationDbContext db,
        ICurrentUserService currentUser,
        IReadOnlyList<Guid> requested,
        Guid? groupId,
        ISet<Guid> alreadyMembers,
        CancellationToken ct)
    {
        // Null becomes an empty list, and duplicates are dropped before counting, so listing one
        // company twice still fails the minimum. The first occurrence keeps its position.
        var ordered = (requested ?? Array.Empty<Guid>()).Distinct().ToList();
        if (ordered.Count < MinCompanies)
            throw new FluentValidation.ValidationException($"Choose at least {MinCompanies} different companies for the group.");
        if (groupId is Guid gid && ordered.Contains(gid))
            throw new FluentValidation.ValidationException("A group company cannot contain itself.");

        var rows = await db.Companies.AsNoTracking()
            .Where(c => ordered.Contains(c.Id))
            .Select(c => new { c.Id, c.IsGroup })
            .ToListAsync(ct);
        // A count mismatch means some requested id matched no row, because the list is already
        // distinct.
        if (rows.Count != ordered.Count)
            throw new FluentValidation.ValidationException("One or more of the selected companies no longer exists. Refresh the page and choose again.");
        if (rows.Any(c => c.IsGroup))
            throw new FluentValidation.ValidationException("A group company can only combine ordinary companies, not another group company.");

        foreach (var id in ordered)
        {
            // Ids the group already holds skip the access check, so editing a group never fails on
            // an existing member the user cannot see. Unauthenticated callers skip it as well.
            if (!alreadyMembers.Contains(id) && currentUser.IsAuthenticated && !currentUser.HasAccessToCompany(id))
                throw new ForbiddenException("You can only add companies you have access to.");
        }
        return ordered;
    }

    /// <summary>Rejects another company with the same (trimmed, case-insensitive) name.</summary>
    public static async Task EnsureNameFreeAsync(IApplicationDbContext db, string name, Guid? exceptId, CancellationToken ct)
    {
        var clean = name.Trim();
        var lower = clean.ToLower();
        // Both sides are lowered, so "Acme" and " acme " collide. The check covers every company,
        // not only groups. Passing exceptId lets a record keep its own name.
        if (await db.Companies.AsNoTracking().AnyAsync(
            c => c.Name.ToLower() == lower && (exceptId == null || c.Id != exceptId), ct))
            throw new ConflictException($"A company named \"{clean}\" already exists.");
    }

    /// <summary>Adds the member rows in the order given.</summary>
    public static void AddMembers(IApplicationDbContext db, Guid groupId, IReadOnlyList<Guid> orderedCompanyIds)
    {
        // The loop index becomes each member's position, so the saved order matches the validated
        // list.
        for (var i = 0; i < orderedCompanyIds.Count; i++)
            db.GroupCompanyMembers.Add(new GroupCompanyMember(groupId, orderedCompanyIds[i], i));
    }
}
