using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.SupportAccess;

/// <summary>
/// Close ElraTro support access now - without waiting for the window to
/// lapse on its own.
///
/// The login is revoked by replacing its password with one nobody has ever
/// seen and throwing away every refresh token it holds.
/// </summary>
public sealed record CloseSupportAccessCommand : IRequest<SupportAccessStatusDto>;

public sealed class CloseSupportAccessCommandHandler(
    IApplicationDbContext db,
    ICurrentUserService current,
    IPasswordHasher hasher)
    : IRequestHandler<CloseSupportAccessCommand, SupportAccessStatusDto>
{
    public async Task<SupportAccessStatusDto> Handle(
        CloseSupportAccessCommand request, CancellationToken ct)
    {
        // The owner check runs before the lookup, so a caller who fails it learns nothing about
        // the support login.
        await SupportAccessCore.EnsureOwnerAsync(db, current, ct);

        var support = await SupportAccessCore.SupportAccountAsync(db, ct);
        // When no support account exists, nothing is saved and the status comes back closed.
        if (support is not null)
        {
            support.CloseSupportAccess(
                hasher.Hash(SupportAccessCore.UnknownPassword()));
            // A new password alone would leave existing sessions alive, so every refresh token is
            // also revoked before the single save.
            await SupportAccessCore.RevokeSessionsAsync(
                db, support.Id, current.IpAddress, ct);
            await db.SaveChangesAsync(ct);
        }

        return SupportAccessCore.Status(support, DateTimeOffset.UtcNow);
    }
}
