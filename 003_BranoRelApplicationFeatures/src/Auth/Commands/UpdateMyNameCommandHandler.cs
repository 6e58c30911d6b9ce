using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Shared.Exceptions;

using MediatR;

using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Auth.Commands;

/// <summary>
/// Lets the signed-in user change their own display name.
/// </summary>
/// <remarks>
/// This is deliberately self-service - there is no permission behind it.
/// </remarks>
public class UpdateMyNameCommandHandler : IRequestHandler<UpdateMyNameCommand, string>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService   _currentUser;

    public UpdateMyNameCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db          = db;
        _currentUser = currentUser;
    }

    public async Task<string> Handle(UpdateMyNameCommand request, CancellationToken cancellationToken)
    {
        // A request with no signed-in user is refused before any database work.
        Guid userId = _currentUser.UserId
                      ?? throw new UnauthorizedAccessException("Sign in first.");

        ApplicationUser user = await _db.Users
                                        .FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
                               ?? throw new NotFoundException(nameof(ApplicationUser), userId);

        // One space between the parts, however many were typed.
        string name = string.Join(" ", request.FullName.Split().Where(s => s.Length > 0));

        // Compared exactly, so a change of letter case alone still goes on to be saved rather than
        // returning early.
        if (string.Equals(user.FullName, name, StringComparison.Ordinal))
            return user.FullName;

        // Checked against the OTHER active users, ignoring case, so a person keeping or fixing their
        // own name does not collide with themselves.
        string lower = name.ToLower();

        // Lower-casing both sides makes the match case-insensitive whatever collation the database
        // uses; inactive users never block a name.
        bool taken = await _db.Users.AnyAsync(u => u.Id != user.Id
                                                   && u.IsActive
                                                   && u.FullName.ToLower() == lower, cancellationToken);
        if (taken)
        {
            throw new ConflictException(
                $"Another user is already called '{name}'. Add a surname or an initial - the name is also used to sign in.");
        }

        // Saved only after the uniqueness check passes, so a refused name leaves the record
        // untouched.
        user.Rename(name);
        await _db.SaveChangesAsync(cancellationToken);

        // The trimmed form, so the caller can show how it was kept.
        return user.FullName;
    }
}
