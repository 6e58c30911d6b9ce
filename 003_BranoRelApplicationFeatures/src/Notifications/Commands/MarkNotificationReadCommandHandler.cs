/*
 * Marks one notification as read for the signed-in user. The caller resolves to a user row, then
 * to that user's party ledger, and the notification is looked up only within that ledger before it
 * is changed and saved.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Notifications.Commands;

public class MarkNotificationReadCommandHandler : IRequestHandler<MarkNotificationReadCommand>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public MarkNotificationReadCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task Handle(MarkNotificationReadCommand request, CancellationToken cancellationToken)
    {
        if (_currentUser.UserId is null)
            throw new UnauthorizedAccessException("Authentication required.");
        var userId = _currentUser.UserId.Value;

        // The user row is read only for its ledger link, so it is fetched without change tracking.
        var user = await _db.Users.AsNoTracking()
                         .FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
                     ?? throw new NotFoundException(nameof(ApplicationUser), userId);
        if (user.PartyLedgerId is null)
            throw new UnauthorizedAccessException("User is not linked to a party ledger account.");
        var ledgerId = user.PartyLedgerId.Value;

        // Matching on ledger as well as id makes another ledger's notification report as not
        // found. This query is tracked, so the change MarkRead makes is written by
        // SaveChangesAsync.
        var notification = await _db.Notifications
                               .FirstOrDefaultAsync(n => n.Id == request.NotificationId && n.PartyLedgerId == ledgerId,
                                   cancellationToken)
                           ?? throw new NotFoundException("Notification", request.NotificationId);

        notification.MarkRead();
        await _db.SaveChangesAsync(cancellationToken);
    }
}
