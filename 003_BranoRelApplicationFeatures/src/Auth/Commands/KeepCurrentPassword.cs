using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.ValueObjects;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Auth.Commands;

/// <summary>
/// Let the signed-in user clear the must-reset flag WITHOUT appearing to change their password —
/// "is this my permanent password?"/"yes, it is". A user who kept the shipped default may NOT:
/// keeping the default is the same as not having chosen one, and the flag would go on shutting
/// sync out while everything looks settled.
/// </summary>
public record KeepCurrentPasswordCommand : IRequest<bool>;

public class KeepCurrentPasswordCommandHandler : IRequestHandler<KeepCurrentPasswordCommand, bool>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IPasswordHasher? _hasher;

    public KeepCurrentPasswordCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, IPasswordHasher? hasher = null)
    {
        _db = db;
        _currentUser = currentUser;
        _hasher = hasher;
    }

    public async Task<bool> Handle(KeepCurrentPasswordCommand request, CancellationToken cancellationToken)
    {
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException("You must be logged in.");
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
            ?? throw new NotFoundException("ApplicationUser", userId);
        // Portal accounts never get their flag cleared this way.
        if (user.PartyLedgerId != null)
            throw new ForbiddenException("Portal accounts must set their own password.");
        if (!user.MustResetPassword) return true; // nothing to clear

        // Keeping the shipped default is not a choice: the flag must not come off while the
        // account still logs in with a known default. The user has to set something else — that
        // goes through the change-password screen, which verifies the default and looks different
        // from this one.
        if (_hasher != null && DefaultCredentials.KnownDefaults.Any(p => SafeVerify(p, user.PasswordHash)))
            throw new ForbiddenException("This is a default password that others know. Choose your own password to continue.");

        user.SetMustResetPassword(false);
        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// A hash the hasher cannot parse counts as no match instead of failing the request.
    /// </summary>
    private bool SafeVerify(string password, string hash)
    {
        try { return _hasher!.Verify(password, hash); }
        catch { return false; }
    }
}
