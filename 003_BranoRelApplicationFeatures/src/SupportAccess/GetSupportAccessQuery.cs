using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.SupportAccess;

/// <summary>
/// The status card for the ElraTro support login.
///
/// Whether ElraTro currently has access, until when, and the last login as
/// that account.
/// </summary>
public sealed record GetSupportAccessQuery : IRequest<SupportAccessStatusDto>;

public sealed class GetSupportAccessQueryHandler(
    IApplicationDbContext db, ICurrentUserService current)
    : IRequestHandler<GetSupportAccessQuery, SupportAccessStatusDto>
{
    public async Task<SupportAccessStatusDto> Handle(
        GetSupportAccessQuery request, CancellationToken ct)
    {
        // Even reading the status is limited to the owner, because it reveals the last login time
        // and IP.
        await SupportAccessCore.EnsureOwnerAsync(db, current, ct);

        // A missing support account is not an error here; it simply reports access as closed.
        var support = await SupportAccessCore.SupportAccountAsync(db, ct);
        return SupportAccessCore.Status(support, DateTimeOffset.UtcNow);
    }
}
