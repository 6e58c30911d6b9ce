/*
 * Logs a session out by hashing the presented refresh token, finding the stored token with that
 * hash and revoking it with the caller's IP address. Changes are saved only when a live token was
 * found.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Auth.Commands;

/// <summary>Signs a session out by revoking its refresh token; an unknown or already revoked token changes nothing.</summary>
public record LogoutCommand(string RefreshToken) : IRequest;

public class LogoutCommandHandler : IRequestHandler<LogoutCommand>
{
    private readonly IApplicationDbContext _db;
    private readonly ITokenService _tokenService;
    private readonly ICurrentUserService _currentUser;

    public LogoutCommandHandler(IApplicationDbContext db, ITokenService tokenService, ICurrentUserService currentUser)
    {
        _db = db;
        _tokenService = tokenService;
        _currentUser = currentUser;
    }

    public async Task Handle(LogoutCommand request, CancellationToken cancellationToken)
    {
        // The lookup compares hashes, so the presented token must hash exactly as it did when it
        // was issued.
        var tokenHash = _tokenService.HashToken(request.RefreshToken);
        var existing = await _db.RefreshTokens.FirstOrDefaultAsync(t => t.TokenHash == tokenHash, cancellationToken);
        // An unknown or already revoked token returns without saving, so repeating a logout does
        // nothing and the first revocation's details remain.
        if (existing is null || existing.RevokedAtUtc is not null) return;
        existing.Revoke(_currentUser.IpAddress);
        await _db.SaveChangesAsync(cancellationToken);
    }
}
