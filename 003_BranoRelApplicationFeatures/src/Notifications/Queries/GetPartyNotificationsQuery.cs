using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Notifications.Dtos;
using BranoRel.Domain.Entities.Notifications;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Notifications.Queries;

/// <summary>
/// Returns the authenticated portal user's in-app notifications, most recent first, along with
/// how many of the available ones are still unread. Scoping is derived from the user's own
/// <c>PartyLedgerId</c> — never from any client-supplied value.
/// </summary>
public record GetPartyNotificationsQuery : IRequest<PartyNotificationsDto>;

public class GetPartyNotificationsQueryHandler : IRequestHandler<GetPartyNotificationsQuery, PartyNotificationsDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetPartyNotificationsQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<PartyNotificationsDto> Handle(GetPartyNotificationsQuery request, CancellationToken cancellationToken)
    {
        // Every identity value comes from the signed-in user. A missing user id, or a user with no
        // party ledger, is refused rather than answered with an empty list.
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException("Authentication required.");
        var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
                   ?? throw new NotFoundException(nameof(BranoRel.Domain.Entities.Identity.ApplicationUser), userId);
        var ledgerId = user.PartyLedgerId ?? throw new UnauthorizedAccessException("User is not linked to a party ledger account.");

        // Restrict to in-app notifications only — SMS/WhatsApp rows are a separate audit log
        // and are never shown to the buyer.
        var query = _db.Notifications.AsNoTracking()
            .Where(n => n.PartyLedgerId == ledgerId && n.Channel == NotificationChannel.InApp);
        // The unread count covers every matching in-app row, not just the 50 returned. A buyer
        // with 80 unread notices sees 80 even though at most 50 are listed.
        var unreadCount = await query.CountAsync(n => n.ReadAtUtc == null, cancellationToken);

        // Rows are capped at the 50 newest by creation time, and read state is reduced to a flag.
        var items = await query
            .OrderByDescending(n => n.CreatedAtUtc)
            .Take(50)
            .Select(n => new PartyNotificationDto(n.Id, n.Title, n.Message, n.CreatedAtUtc, n.ReadAtUtc != null, n.VoucherId, n.OfferId))
            .ToListAsync(cancellationToken);

        return new PartyNotificationsDto(items, unreadCount);
    }
}
