/*
 * Changes the logged-in user's password or PIN once the current one is confirmed. The validator
 * rejects an empty current value and a new value under 4 characters. The handler then loads the
 * caller's user row, checks the current value against the stored hash, stores a hash of the new
 * value, clears the must-reset flag and saves. A missing login or a wrong current value throws
 * UnauthorizedAccessException, and a missing user row throws NotFoundException.
 */
using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.PartyPortal.Commands;

public record PartyChangePasswordCommand(string CurrentPassword, string NewPassword) : IRequest<bool>;

public class PartyChangePasswordCommandValidator : AbstractValidator<PartyChangePasswordCommand>
{
    public PartyChangePasswordCommandValidator()
    {
        RuleFor(x => x.CurrentPassword).NotEmpty().WithMessage("Current password or PIN is required.");
        // WithMessage attaches only to MinimumLength, so an empty string fails both rules and also
        // gets NotEmpty's default message.
        RuleFor(x => x.NewPassword).NotEmpty().MinimumLength(4).WithMessage("New password or PIN must be at least 4 characters.");
    }
}

public class PartyChangePasswordCommandHandler : IRequestHandler<PartyChangePasswordCommand, bool>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IPasswordHasher _passwordHasher;

    public PartyChangePasswordCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser,
        IPasswordHasher passwordHasher)
    {
        _db = db;
        _currentUser = currentUser;
        _passwordHasher = passwordHasher;
    }

    public async Task<bool> Handle(PartyChangePasswordCommand request, CancellationToken cancellationToken)
    {
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException("You must be logged in to change your password.");
        
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken) 
            ?? throw new NotFoundException(nameof(Domain.Entities.Identity.ApplicationUser), userId);

        if (!_passwordHasher.Verify(request.CurrentPassword, user.PasswordHash))
        {
            throw new UnauthorizedAccessException("Current password or PIN is incorrect.");
        }

        user.SetPasswordHash(_passwordHasher.Hash(request.NewPassword));
        user.SetMustResetPassword(false);

        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }
}
