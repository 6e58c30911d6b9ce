using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Domain.Entities.Notifications;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Common;

/// <summary>
/// Tells every party of the offer's company that has an active portal login about the offer: one
/// in-app notification per party ledger, linked to the offer.
/// </summary>
public static class OfferNotificationBroadcaster
{
    public static async Task<int> BroadcastAsync(IApplicationDbContext db, Offer offer, CancellationToken ct)
    {
        var ledgerIds = await db.Users.AsNoTracking()
            .Where(u => u.IsActive && u.PartyLedgerId != null)
            .Join(db.Ledgers.Where(l => l.CompanyId == offer.CompanyId), u => u.PartyLedgerId, l => (Guid?)l.Id, (u, l) => l.Id)
            .Distinct()
            .ToListAsync(ct);
        if (ledgerIds.Count == 0) return 0;

        foreach (var ledgerId in ledgerIds)
        {
            db.Notifications.Add(new Notification(offer.CompanyId, ledgerId, null, "New offer: " + offer.Title,
                offer.Description ?? offer.Title, NotificationChannel.InApp, NotificationStatus.Sent, offer.Id));
        }
        await db.SaveChangesAsync(ct);
        return ledgerIds.Count;
    }
}
