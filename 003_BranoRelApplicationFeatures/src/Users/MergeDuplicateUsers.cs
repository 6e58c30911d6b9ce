/*
 * Deactivates duplicate accounts that share a party login, keeping one account per group. Only an
 * unrestricted caller may run it. It loads every user and takes the DuplicateUserFinder groups of
 * kind "PartyLogin" that have a keeper. Every other member of such a group is deactivated and
 * loses its party ledger and phone number. Its unrevoked refresh tokens are revoked with the
 * caller's IP address. One SaveChangesAsync persists both the user changes and the token
 * revocations.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Users.Common;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Users;

public record MergeDuplicateUsersCommand : IRequest<MergeDuplicateUsersResultDto>;

public class MergeDuplicateUsersCommandHandler : IRequestHandler<MergeDuplicateUsersCommand, MergeDuplicateUsersResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public MergeDuplicateUsersCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<MergeDuplicateUsersResultDto> Handle(MergeDuplicateUsersCommand request, CancellationToken cancellationToken)
    {
        // The check runs before any data is loaded, so a refused caller causes no reads or
        // changes.
        if (!UserAccessRules.IsUnrestricted(_currentUser))
            throw new ForbiddenException("Only the Owner can merge duplicate users.");

        // The users are loaded with tracking, so the changes made below are written by
        // SaveChangesAsync.
        var users = await _db.Users.ToListAsync(cancellationToken);
        // Groups with no keeper are dropped entirely; their users stay untouched and are not
        // counted.
        var groups = DuplicateUserFinder.Find(users)
            .Where(g => g.Kind == "PartyLogin" && g.Keeper is not null)
            .ToList();

        var details = new List<string>();
        var deactivated = 0;
        var loserIds = new List<Guid>();
        foreach (var group in groups)
        {
            // Keeper is non-null because of the filter above; a group of three yields two
            // deactivated users.
            foreach (var loser in group.Users.Where(u => u.Id != group.Keeper!.Id))
            {
                loser.Deactivate();
                loser.ClearPartyLedger();
                loser.SetPhoneNumber(null);
                loserIds.Add(loser.Id);
                deactivated++;
                details.Add($"{loser.Email}: merged into {group.Keeper.Email}");
            }
        }

        if (loserIds.Count > 0)
        {
            // Only tokens not yet revoked are selected, so earlier revocations keep their original
            // details.
            var tokens = await _db.RefreshTokens
                .Where(t => loserIds.Contains(t.UserId) && t.RevokedAtUtc == null)
                .ToListAsync(cancellationToken);
            foreach (var token in tokens)
                token.Revoke(_currentUser.IpAddress);
        }

        await _db.SaveChangesAsync(cancellationToken);
        // With two qualifying groups of two and three users, the result is (2, 3, three detail
        // lines).
        return new MergeDuplicateUsersResultDto(groups.Count, deactivated, details);
    }
}
