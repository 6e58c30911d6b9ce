using BranoRel.Shared.Exceptions;
using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Auth.Commands;

/// <summary>
/// Password recovery via the user's pre-configured security-question answer — no email and no
/// emailed code. The "Forgot Password" page sends their username/email (<see cref="Identifier"/>),
/// the answer they typed to their own question (<see cref="SecurityAnswer"/>) and the new password
/// (<see cref="NewPassword"/>); matching means they get a new password.
/// </summary>
public record ResetPasswordBySecurityQuestionCommand(
    string Identifier,
    string SecurityAnswer,
    string NewPassword) : IRequest;

/// <summary>
/// The new password only needs 6 characters after trimming, a weaker rule than the one used at
/// sign-up.
/// </summary>
public class ResetPasswordBySecurityQuestionCommandValidator : AbstractValidator<ResetPasswordBySecurityQuestionCommand>
{
    public ResetPasswordBySecurityQuestionCommandValidator()
    {
        RuleFor(x => x.Identifier).NotEmpty().WithMessage("Identifier is required.");
        RuleFor(x => x.SecurityAnswer).NotEmpty().WithMessage("Security answer is required.");
        RuleFor(x => x.NewPassword)
            .NotEmpty().WithMessage("New password is required.")
            .Must(v => (v ?? string.Empty).Trim().Length >= 6).WithMessage("New password must be at least 6 digits/characters.");
    }
}

public class ResetPasswordBySecurityQuestionCommandHandler : IRequestHandler<ResetPasswordBySecurityQuestionCommand>
{
    private readonly IApplicationDbContext _db;
    private readonly IPasswordHasher _passwordHasher;

    public ResetPasswordBySecurityQuestionCommandHandler(IApplicationDbContext db, IPasswordHasher passwordHasher)
    {
        _db = db;
        _passwordHasher = passwordHasher;
    }

    public async Task Handle(ResetPasswordBySecurityQuestionCommand request, CancellationToken cancellationToken)
    {
        // An unknown username or e-mail ends here with a not-found error.
        var user = await UserIdentifierLookup.FindAsync(_db, request.Identifier, cancellationToken)
            ?? throw new NotFoundException("Account", request.Identifier);

        // An account with no stored answer cannot use this path at all.
        if (string.IsNullOrWhiteSpace(user.SecurityAnswer))
            throw new FluentValidation.ValidationException(
                "No security question is configured for this account. Please contact your system administrator to have your password reset.");

        // The lock is checked before the answer, so a locked account gets no answer checks until
        // the lock ends.
        if (user.IsLockedOut)
            throw new FluentValidation.ValidationException("Too many failed attempts. Please try again later.");

        // The stored answer is hashed; the typed answer is compared trimmed and in lower case.
        var answer = request.SecurityAnswer.Trim().ToLowerInvariant();
        // The typed answer is normalised the same way it was hashed; with a different
        // normalisation, correct answers would fail.
        if (!_passwordHasher.Verify(answer, user.SecurityAnswer))
        {
            // A wrong answer counts as a failed login and is saved before the error, so repeated
            // guesses lead to a lock.
            user.RegisterFailedLoginAttempt();
            await _db.SaveChangesAsync(cancellationToken);
            throw new FluentValidation.ValidationException("Incorrect security answer. Please try again.");
        }

        // The new password is hashed after trimming, so later logins only match if the login path
        // trims the same way.
        user.SetPasswordHash(_passwordHasher.Hash(request.NewPassword.Trim()));
        // Unlock runs after a correct answer, so the failed attempts that came before it no longer
        // count.
        user.Unlock();

        // Invalidate every existing session so the old password no longer works anywhere.
        foreach (var token in await _db.RefreshTokens
                     .Where(t => t.UserId == user.Id && t.RevokedAtUtc == null)
                     .ToListAsync(cancellationToken))
        {
            token.Revoke(null);
        }

        // The new hash, the unlock and every token revocation are saved in one call.
        await _db.SaveChangesAsync(cancellationToken);
    }
}
