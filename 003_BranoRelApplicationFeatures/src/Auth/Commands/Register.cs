/*
 * Registers a new account. The validator checks the name, email and password shape. The handler
 * then rejects an email that is already on file, saves the user with a hashed password, issues an
 * access/refresh token pair and stores the refresh token's hash. It makes two separate saves, one
 * for the user and one for the refresh token. The returned result has no company, roles or
 * permissions.
 */
using BranoRel.Domain.Entities.Identity;
using BranoRel.Shared.Exceptions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Auth.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Auth.Commands;

public record RegisterCommand(
    string FullName,
    string Email,
    string Password) : IRequest<AuthResultDto>;

public class RegisterCommandValidator : AbstractValidator<RegisterCommand>
{
    public RegisterCommandValidator()
    {
        RuleFor(x => x.FullName).NotEmpty().MaximumLength(200);
        RuleFor(x => x.Email).NotEmpty().EmailAddress().MaximumLength(256);

        // Password policy: at least 8 characters, one upper, one lower, one digit, one special.
        RuleFor(x => x.Password)
            .NotEmpty()
            .MinimumLength(8)
            .Matches("[A-Z]").WithMessage("Password must contain at least one uppercase letter.")
            .Matches("[a-z]").WithMessage("Password must contain at least one lowercase letter.")
            .Matches("[0-9]").WithMessage("Password must contain at least one digit.")
            .Matches("[^a-zA-Z0-9]").WithMessage("Password must contain at least one special character.");
    }
}

public class RegisterCommandHandler : IRequestHandler<RegisterCommand, AuthResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IPasswordHasher _passwordHasher;
    private readonly ITokenService _tokenService;
    private readonly ICurrentUserService _currentUser;

    public RegisterCommandHandler(
        IApplicationDbContext db,
        IPasswordHasher passwordHasher,
        ITokenService tokenService,
        ICurrentUserService currentUser)
    {
        _db = db;
        _passwordHasher = passwordHasher;
        _tokenService = tokenService;
        _currentUser = currentUser;
    }

    public async Task<AuthResultDto> Handle(RegisterCommand request, CancellationToken cancellationToken)
    {
        var normalizedEmail = request.Email.Trim().ToUpperInvariant();
        var emailExists = _db.Users.Any(u => u.NormalizedEmail == normalizedEmail);
        if (emailExists)
        {
            throw new ConflictException($"An account with email '{request.Email}' already exists.");
        }

        // A new account starts with no company assigned.
        var user = new ApplicationUser(
            fullName: request.FullName,
            email: request.Email,
            passwordHash: _passwordHasher.Hash(request.Password));

        _db.Users.Add(user);
        // The user is saved before any token is issued. If token generation or the second save
        // fails, the account stays registered without a stored session.
        await _db.SaveChangesAsync(cancellationToken);

        var pair = _tokenService.GenerateTokenPair(
            userId: user.Id,
            email: user.Email,
            permissions: Array.Empty<string>(),
            companyId: null,
            accessibleCompanyIds: Array.Empty<Guid>(),
            hasAllCompanyAccess: false,
            deviceInfo: string.Empty,
            ipAddress: _currentUser.IpAddress);

        // Only the hash of the refresh token is persisted, and it expires 30 days from now. The
        // raw refresh token goes back to the caller only in the result below.
        _db.RefreshTokens.Add(new RefreshToken(
            userId: user.Id,
            tokenHash: _tokenService.HashToken(pair.RefreshToken),
            expiresAtUtc: DateTimeOffset.UtcNow.AddDays(30),
            createdByIp: _currentUser.IpAddress,
            deviceInfo: null));
        await _db.SaveChangesAsync(cancellationToken);

        // Roles and Permissions are empty, matching the empty permission list put into the token
        // above.
        return new AuthResultDto(
            UserId: user.Id,
            FullName: user.FullName,
            Email: user.Email,
            AccessToken: pair.AccessToken,
            RefreshToken: pair.RefreshToken,
            AccessTokenExpiresAtUtc: pair.AccessTokenExpiresAtUtc,
            Roles: Array.Empty<string>(),
            Permissions: Array.Empty<string>());
    }
}
