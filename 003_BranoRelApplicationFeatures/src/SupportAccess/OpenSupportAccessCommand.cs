using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using MediatR;

namespace BranoRel.Application.Features.SupportAccess;

/// <summary>
/// Open the support login for a while and hand back the password to type.
///
/// THE KEY IS SHOWN ONCE. The handler that creates the key also returns it.
/// While access is open the page can ask again via
/// <see cref="GetSupportAccessQuery"/> and gets back everything except the key.
///
/// Only the owner reaches this handler - so support cannot extend or re-open
/// its own access.
/// </summary>
public sealed record OpenSupportAccessCommand(int Hours) : IRequest<SupportAccessGrantDto>;

public sealed class OpenSupportAccessCommandHandler(
    IApplicationDbContext db, ICurrentUserService current, IPasswordHasher hasher)
    : IRequestHandler<OpenSupportAccessCommand, SupportAccessGrantDto>
{
    public async Task<SupportAccessGrantDto> Handle(
        OpenSupportAccessCommand request, CancellationToken ct)
    {
        await SupportAccessCore.EnsureOwnerAsync(db, current, ct);

        // Hours must be between 1 and 24 inclusive; anything outside fails before the database is
        // touched.
        if (request.Hours is < 1 or > 24)
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["Hours"] = [$"Open support access for {1} to {24} hours."],
            });

        // Opening, unlike closing or reading, fails when the support account does not exist.
        var support = await SupportAccessCore.SupportAccountAsync(db, ct)
                      ?? throw new NotFoundException("Support login", "connect");

        // Fresh 16 characters on every opening - the stored hash belongs to
        // the previous opening either way.
        var oneTimePassword = SupportAccessCore.NewOneTimePassword();
        // The window counts from the current time, not from any earlier expiry, so reopening
        // replaces the window rather than extending it.
        var until = DateTimeOffset.UtcNow.AddHours(request.Hours);

        support.OpenSupportAccess(hasher.Hash(oneTimePassword), until);

        // Opening access ends every session ElraTro already has - never trust
        // a session opened under yesterday's window.
        await SupportAccessCore.RevokeSessionsAsync(db, support.Id, current.IpAddress, ct);

        // The new hash, the new expiry and the token revocations are saved together in one call.
        await db.SaveChangesAsync(ct);

        // Only the hash is stored, so this plaintext cannot be produced again later.
        return new SupportAccessGrantDto(
            "connect", oneTimePassword, until);
    }
}
