using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.ValueObjects;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Auth.Commands;

/// <summary>
/// Let the signed-in user change their own password (Instructions §1.3: login details can be
/// edited — this is the user's own password). Requires the current password so a stolen session
/// cannot silently lock the real user out. Clears the must-reset flag so onboarding chains through
/// a shop's rotation.
/// </summary>
public record ChangePasswordCommand(
    string CurrentPassword,
    string NewPassword,
    string? KeepRefreshToken = null) : IRequest<bool>;
// KeepRefreshToken: the current session stays signed in; every other session is revoked.

public class ChangePasswordCommandValidator : AbstractValidator<ChangePasswordCommand>
{
    public ChangePasswordCommandValidator()
    {
        RuleFor(x => x.CurrentPassword).NotEmpty().WithMessage("Current password is required.");
        // These rules are separate from AccessRecovery.ValidatePassword: there is no upper length
        // limit and no known-default check here, and the letter rule accepts only ASCII letters.
        RuleFor(x => x.NewPassword)
            .NotEmpty().WithMessage("New password is required.")
            .MinimumLength(8).WithMessage("New password must be at least 8 characters.")
            .Matches("[A-Za-z]").WithMessage("New password must contain at least one letter.")
            .Matches("[0-9]").WithMessage("New password must contain at least one number.");
    }
}

public class ChangePasswordCommandHandler : IRequestHandler<ChangePasswordCommand, bool>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IPasswordHasher _passwordHasher;
    private readonly ITokenService _tokenService;

    public ChangePasswordCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, IPasswordHasher passwordHasher, ITokenService tokenService)
    {
        _db = db;
        _currentUser = currentUser;
        _passwordHasher = passwordHasher;
        _tokenService = tokenService;
    }

    public async Task<bool> Handle(ChangePasswordCommand request, CancellationToken cancellationToken)
    {
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException("You must be logged in to change your password.");
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
            ?? throw new Shared.Exceptions.NotFoundException("ApplicationUser", userId);

        // The current password is verified before the HQ check, so a wrong password is reported
        // first.
        if (!_passwordHasher.Verify(request.CurrentPassword, user.PasswordHash))
            throw new UnauthorizedAccessException("Current password is incorrect.");

        // HO sync — a synced login changes its password at HQ.
        await Features.BranchSync.Users.HqManagedLogins.EnsureLocalChangeAllowedAsync(
            _db, _currentUser, user.Id, "Your login", cancellationToken);

        user.SetPasswordHash(_passwordHasher.Hash(request.NewPassword));
        // Setting a new password also clears the must-reset flag.
        user.SetMustResetPassword(false);

        // A password change is the owner saying "everyone out": revoke every other session so a
        // stolen token stops working. Keep the current one when the app says which it is.
        var keepHash = string.IsNullOrWhiteSpace(request.KeepRefreshToken) ? null : _tokenService.HashToken(request.KeepRefreshToken);
        var otherSessions = await _db.RefreshTokens
            .Where(t => t.UserId == user.Id && t.RevokedAtUtc == null && t.TokenHash != keepHash)
            .ToListAsync(cancellationToken);
        foreach (var token in otherSessions)
            token.Revoke(_currentUser.IpAddress);

        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }
}
