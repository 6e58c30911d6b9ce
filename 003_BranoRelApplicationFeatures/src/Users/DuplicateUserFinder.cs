/*
 * Detects duplicate user accounts in two passes and turns the results into review DTOs. Find first
 * groups users by party ledger id into PartyLogin groups, each with a chosen keeper, and records
 * the ids of the users in them. The second pass groups users by a ten-character phone key and uses
 * that record to skip mobile groups already covered by one party group. The query handler checks
 * access, loads all users untracked, then runs Find and maps each group through ToDto.
 */
using BranoRel.Domain.Entities.Identity;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Auth;
using BranoRel.Application.Features.Users.Common;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Users;

/// <summary>Pure grouping logic so the detection is unit-testable without a database.</summary>
public static class DuplicateUserFinder
{
    /// <summary>
    /// ToDto compares a group's Kind with PartyLogin to choose its note and the CanAutoMerge flag.
    /// </summary>
    public const string PartyLogin = "PartyLogin";
    public const string SharedMobile = "SharedMobile";

    /// <summary>
    /// Finds accounts that look like duplicates. A user with a party link (a customer
    /// or vendor) must be unique per party. Accounts sharing the same mobile number
    /// are flagged when at least two of them are active, unless each one is linked to
    /// its own party, or all of them already form a single party group.
    /// </summary>
    public static IReadOnlyList<Group> Find(IEnumerable<ApplicationUser> users)
    {
        // Materialised once because both passes enumerate the list.
        var all = users.ToList();
        var groups = new List<Group>();
        // Holds the ids of users placed in any PartyLogin group; the mobile pass reads it.
        var partyDuplicated = new HashSet<Guid>();

        foreach (var set in all.Where(u => u.PartyLedgerId.HasValue)
                               .GroupBy(u => u.PartyLedgerId!.Value)
                               .Where(g => g.Count() > 1))
        {
            var members = set.ToList();
            // The key is the party id as text, and the keeper is picked from these same members.
            groups.Add(new Group(PartyLogin, set.Key.ToString(), members, UserIdentifierLookup.PickPrimary(members)));
            foreach (var u in members) partyDuplicated.Add(u.Id);
        }

        // Only keys exactly ten characters long are grouped, so users whose key has another length
        // never form a mobile group.
        foreach (var set in all
            .Select(u => (user: u, key: PhoneNumbers.Last10(u.PhoneNumber)))
            .Where(x => x.key.Length == 10)
            .GroupBy(x => x.key)
            .Where(g => g.Count() > 1))
        {
            var members = set.Select(x => x.user).ToList();
            // With fewer than two active accounts sharing the number, no mobile group is reported.
            if (members.Count(u => u.IsActive) < 2) continue;
            // For example, if A and B both have party X and share a number, they are already in
            // X's PartyLogin group, so they are not reported again.
            if (members.All(u => partyDuplicated.Contains(u.Id)) &&
                members.Select(u => u.PartyLedgerId).Distinct().Count() == 1) continue;
            // For example, if A has party X and B has party Y, there are 2 distinct ids for 2
            // members, so the group is skipped. A member without a party fails All and keeps the
            // group.
            if (members.All(u => u.PartyLedgerId.HasValue) &&
                members.Select(u => u.PartyLedgerId).Distinct().Count() == members.Count) continue;

            // Mobile groups have no keeper, so ToDto marks no user as Keep.
            groups.Add(new Group(SharedMobile, set.Key, members, null));
        }

        return groups;
    }

    /// <summary>
    /// CanAutoMerge is true only for PartyLogin groups, and users are listed after the keeper by
    /// creation time.
    /// </summary>
    public static DuplicateUserGroupDto ToDto(Group group) => new(
        group.Kind,
        group.Key,
        group.Kind == PartyLogin
            ? "Several logins for the same customer / vendor. The one marked Keep stays; the others can be merged away (deactivated)."
            : "Different accounts share this mobile number. Deactivate the ones that should not sign in with it.",
        group.Kind == PartyLogin,
        group.Users
            .OrderByDescending(u => group.Keeper != null && u.Id == group.Keeper.Id) // keeper first
            .ThenBy(u => u.CreatedAtUtc)
            .Select(u => new DuplicateUserDto(
                u.Id, u.FullName, u.Email, u.PhoneNumber, u.IsActive, u.LastLoginAtUtc,
                u.PartyLedgerId, group.Keeper != null && u.Id == group.Keeper.Id))
            .ToList());

    public sealed record Group(
        string Kind,
        string Key,
        IReadOnlyList<ApplicationUser> Users,
        ApplicationUser? Keeper);
}

public record DuplicateUserGroupDto(
    string Kind,
    string Key,
    string Note,
    bool CanAutoMerge,
    IReadOnlyList<DuplicateUserDto> Users);

/// <summary>The Owner-only review of accounts that look like duplicates.</summary>
public record GetDuplicateUsersQuery : MediatR.IRequest<IReadOnlyList<DuplicateUserGroupDto>>;

public class GetDuplicateUsersQueryHandler
    : MediatR.IRequestHandler<GetDuplicateUsersQuery, IReadOnlyList<DuplicateUserGroupDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetDuplicateUsersQueryHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<IReadOnlyList<DuplicateUserGroupDto>> Handle(
        GetDuplicateUsersQuery request, CancellationToken cancellationToken)
    {
        // The check runs before any data is read.
        if (!UserAccessRules.IsUnrestricted(_currentUser))
            throw new ForbiddenException("Only the Owner can review duplicate users.");

        var users = await _db.Users.AsNoTracking().ToListAsync(cancellationToken);
        return DuplicateUserFinder.Find(users).Select(DuplicateUserFinder.ToDto).ToList();
    }
}
