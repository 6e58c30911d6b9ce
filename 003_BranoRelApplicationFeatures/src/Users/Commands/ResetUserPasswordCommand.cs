/*
 * Validates and carries out an administrator's reset of another user's password. The validator
 * needs a user id and a password at least six characters long once trimmed. The handler loads the
 * user with roles and company access, resolves role names and checks the caller's management
 * rights. For privileged targets it then requires one of two built-in caller accounts, and it
 * applies the HQ-managed login guard. It stores the hash of the trimmed password, unlocks the
 * account, clears the must-reset flag and revokes open refresh tokens, all saved together.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Users;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Users.Commands;

/// <summary>Administrator resets a user's login password.</summary>
public record ResetUserPasswordCommand(Guid UserId, string NewPassword) : IRequest;

public class ResetUserPasswordCommandValidator : AbstractValidator<ResetUserPasswordCommand>
{
    public ResetUserPasswordCommandValidator()
    {
        RuleFor(x => x.UserId).NotEmpty();
        // Length is measured after trimming, so "  12345 " becomes "12345" with length 5 and is
        // rejected; the handler hashes the same trimmed value.
        RuleFor(x => x.NewPassword).NotEmpty().Must(v => (v ?? string.Empty).Trim().Length >= 6)
            .WithMessage("Password must be at least 6 digits/characters.");
    }
}

public class ResetUserPasswordCommandHandler : IRequestHandler<ResetUserPasswordCommand>
{
    private readonly IApplicationDbContext _db;
    private readonly IPasswordHasher _passwordHasher;
    private readonly ICurrentUserService _currentUser;

    public ResetUserPasswordCommandHandler(IApplicationDbContext db, IPasswordHasher passwordHasher, ICurrentUserService currentUser)
    {
        _db = db;
        _passwordHasher = passwordHasher;
        _currentUser = currentUser;
    }

    public async Task Handle(ResetUserPasswordCommand request, CancellationToken cancellationToken)
    {
        var user = await _db.Users
            .Include(u => u.UserRoles)
            .Include(u => u.CompanyAccess)
            .FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken)
            ?? throw new NotFoundException(nameof(ApplicationUser), request.UserId);

        // Role ids are turned into names because the super-user and privileged-target checks below
        // compare by role name.
        var targetRoleIds = user.UserRoles.Select(ur => ur.RoleId).ToList();
        var resetRoleNames = await _db.Roles
            .Where(r => targetRoleIds.Contains(r.Id))
            .Select(r => r.Name)
            .ToListAsync(cancellationToken);

        // The super-user flag comes from the role names loaded just above, so that query must run
        // before this check.
        if (!Features.Users.Common.UserAccessRules.CanManage(_currentUser, user,
                Features.Users.Common.UserAccessRules.IsSuperUser(user, resetRoleNames)))
            throw new ForbiddenException("You do not have access to manage this user.");

        // Owners, administrators and the built-in accounts may only be reset by the Owner or the default
        // Connect account.
        if (resetRoleNames.Contains("Administrator") || resetRoleNames.Contains("Owner")
            || user.NormalizedEmail == "CONNECT@BRANOREL.LOCAL" || user.NormalizedEmail == "OWNER@BRANOREL.LOCAL")
        {
            // The email is upper-cased to match the normalized constants; a null email stays null,
            // matches neither, and the reset is refused.
            var cur = _currentUser.Email?.ToUpperInvariant();
            if (cur != "CONNECT@BRANOREL.LOCAL" && cur != "OWNER@BRANOREL.LOCAL")
                throw new ForbiddenException("Only the Owner (or the default Connect account) can reset an Administrator's or Owner's password.");
        }

        // Central guard: an HQ-managed user's password belongs to HQ, so a local change may be refused.
        await HqManagedLogins.EnsureLocalChangeAllowedAsync(_db, _currentUser, user.Id, $"{user.FullName}'s login", cancellationToken, true);

        // The trimmed password is hashed, so the user must sign in without the surrounding
        // whitespace.
        user.SetPasswordHash(_passwordHasher.Hash(request.NewPassword.Trim()));
        // Unlocking lets a locked-out account sign in with the new password straight away.
        user.Unlock();
        user.SetMustResetPassword(false);

        // Invalidate this person's refresh sessions so the old (or forgotten) password can't be used to
        // extend an existing login — the reset takes effect on their next sign-in.
        var sessions = await _db.RefreshTokens
            .Where(t => t.UserId == user.Id && t.RevokedAtUtc == null)
            .ToListAsync(cancellationToken);
        // Each revocation records the caller's IP address.
        foreach (var s in sessions) s.Revoke(_currentUser.IpAddress);
        // A single save persists the new hash, flags and revocations together.
        await _db.SaveChangesAsync(cancellationToken);
    }
}
