using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.OrderPayments;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Notifications;
using BranoRel.Shared.Constants;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Notifications.Common;

/// <summary>
/// Wording for the order notifications sent on an order's lifecycle (Placed -> Processed ->
/// Invoiced) plus the new-order and edit alerts for the office staff, and the helpers that store
/// those alerts.
/// </summary>
public static class OrderNotifications
{
    // ---- Order Received: sent to the dealer right after they place an order ----
    public static (string Title, string Message) OrderReceivedForDealer(string orderNumber, int itemCount, decimal orderValue) =>
        ("Order received",
         $"Your order #{orderNumber} ({itemCount} {(itemCount == 1 ? "item" : "items")}, ₹{orderValue:N2} incl. GST) has been received. We will let you know when it is processed.");

    // ---- Order Processed: sent to the dealer when their order is processed ----
    public static (string Title, string Message) OrderProcessedForDealer(string orderNumber, string invoiceNumber) =>
        ("Order processed",
         string.IsNullOrWhiteSpace(invoiceNumber)
             ? $"Your order #{orderNumber} has been processed."
             : $"Your order #{orderNumber} has been processed - invoice #{invoiceNumber} is being prepared.");

    // ---- Invoice Generated: without an order number the alert simply has no order reference ----
    public static (string Title, string Message) InvoiceGeneratedForDealer(string invoiceNumber, decimal amount, string? orderNumber) =>
        ("Invoice generated",
         string.IsNullOrWhiteSpace(orderNumber)
             ? $"Invoice #{invoiceNumber} for ₹{amount:N2} has been generated."
             : $"Your order #{orderNumber} has been processed - invoice #{invoiceNumber} for ₹{amount:N2} has been generated.");

    // ---- New order: alert for the office staff ----
    public static (string Title, string Message) NewOrderForStaff(
        string orderNumber, string? partyName, int itemCount, decimal orderValue,
        bool placedByDealer, string? enteredBy)
    {
        // A blank or whitespace party name falls back to a generic wording, and a real name is
        // trimmed before use.
        var who = string.IsNullOrWhiteSpace(partyName) ? "a customer" : partyName.Trim();
        // Dealer orders name the party in the title, while orders entered in the office name the
        // order number instead.
        var title = placedByDealer ? $"New order from {who}" : $"Sales order {orderNumber} created";
        var message =
            $"Order #{orderNumber} for {who}: {itemCount} {(itemCount == 1 ? "item" : "items")}, ₹{orderValue:N2} incl. GST." +
            (placedByDealer
                ? " Placed on the dealer portal - it is waiting in Pending Sales Orders."
                : string.IsNullOrWhiteSpace(enteredBy) ? "" : $" Entered by {enteredBy.Trim()}.");
        // Clip keeps the message to 1000 characters, and a long party name or enteredBy can push
        // it past that limit.
        return (title, Clip(message, 1000));
    }

    // ---- Delivery / transport details (dispatch) ----

    /// <summary>
    /// The dispatch details as one readable line - vehicle, driver (+ phone), expected date - or
    /// null when none of them is recorded.
    /// </summary>
    public static string? DispatchSummary(string? vehicleNumber, string? driverName, string? driverPhone,
        DateOnly? expectedDate)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(vehicleNumber)) parts.Add($"vehicle {vehicleNumber.Trim()}");
        // The phone number is shown only next to a driver name. A phone without a name is dropped.
        if (!string.IsNullOrWhiteSpace(driverName))
            parts.Add(string.IsNullOrWhiteSpace(driverPhone)
                ? $"driver {driverName.Trim()}"
                : $"driver {driverName.Trim()} ({driverPhone.Trim()})");
        // The date is formatted with the current culture's month abbreviation, for example
        // "expected 05 Mar 2025".
        if (expectedDate is not null) parts.Add($"expected {expectedDate.Value:dd MMM yyyy}");

        // The " · " separator only appears between the parts that are present, and with no parts
        // the result is null rather than an empty string.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    // ---- Order Delivery Updated: staff changed the transport details of an order the dealer can see ----
    public static (string Title, string Message) DeliveryDetailsUpdatedForDealer(
        string orderNumber, string? dispatchSummary, bool hasTrackingLink)
    {
        // A null summary ends the sentence at "updated." so no dangling colon is left.
        var message = $"The delivery details of your order #{orderNumber} were updated" +
                      (dispatchSummary is null ? "." : $": {dispatchSummary}.") +
                      (hasTrackingLink ? " You can track the vehicle live from My Orders." : "");
        return ("Delivery details updated", Clip(message, 1000));
    }

    // ---- Order Cancelled / Rejected: staff cancelled (or rejected) their order ----

    public static (string Title, string Message) OrderCancelledForDealer(string orderNumber, string? reason)
        => ("Order cancelled", Clip(string.IsNullOrWhiteSpace(reason) ? $"Your order #{orderNumber} has been cancelled. Please contact us if this is unexpected." : $"Your order #{orderNumber} has been cancelled: {reason.Trim()}", 1000));

    /// <summary>
    /// Same shape as the cancellation text. A trimmed reason replaces the "contact us" sentence.
    /// </summary>
    public static (string Title, string Message) OrderRejectedForDealer(string orderNumber, string? reason)
        => ("Order not accepted", Clip(string.IsNullOrWhiteSpace(reason) ? $"Your order #{orderNumber} could not be accepted. Please contact us for details." : $"Your order #{orderNumber} could not be accepted: {reason.Trim()}", 1000));

    // ---- Order Update: staff edited the order the dealer placed (quantities/items) ----

    public static (string Title, string Message) OrderChangedForDealer(string orderNumber, string changes, decimal newValue, decimal paid)
    {
        // The changes text is inserted as given and followed by a period, so it should not end
        // with one itself.
        var message = $"Our office updated your order #{orderNumber}: {changes}." +
                      $" The order is now ₹{newValue:N2} incl. GST.";
        // With nothing paid there is nothing to reconcile, so the message ends at the new value.
        if (paid > 0m)
        {
            // The reconciliation note: left to pay, credit, or paid in full.
            var after = Math.Round(newValue - paid, 2, MidpointRounding.AwayFromZero);
            // The 0.005 band treats a leftover under half a paisa either way as settled. For
            // example, newValue 1000.00 with paid 1000.004 rounds to -0.00 and reads as paid in
            // full, not as credit.
            message += after > 0.005m ? $" You have paid ₹{paid:N2}; ₹{after:N2} is left to pay."
                     : after < -0.005m ? $" You have paid ₹{paid:N2}, which covers it - the extra ₹{-after:N2} stays as credit on your account."
                     : $" You have paid ₹{paid:N2}, which covers it in full.";
        }
        // The changes text comes from outside, so the message is clipped to 1000
        // characters.
        return ("Your order was updated", Clip(message, 1000));
    }

    /// <summary>
    /// Alert for the office staff when a party changed an order: who changed it, what changed and
    /// the order's new value.
    /// </summary>
    public static (string Title, string Message) OrderEditedByDealerForStaff(
        string orderNumber, string? partyName, string changes, decimal newValue)
    {
        // The same fallback is capitalised here because it starts both the title and the message.
        var who = string.IsNullOrWhiteSpace(partyName) ? "A customer" : partyName.Trim();
        return ($"{who} changed order {orderNumber}",
                Clip($"{who} changed order #{orderNumber}: {changes}. It is now ₹{newValue:N2} incl. GST.", 1000));
    }

    /// <summary>
    /// Cuts the text to at most <paramref name="max"/> characters, ending it with an ellipsis.
    /// </summary>
    private static string Clip(string text, int max)
        => text.Length > max ? string.Concat(text.AsSpan(0, max - 1), "…") : text;

    /// <summary>
    /// The candidate ledgers that belong to an active user, i.e. the ledgers a portal user acts as.
    /// </summary>
    public static async Task<List<Guid>> PortalLedgersAsync(
        IApplicationDbContext db, IEnumerable<Guid> candidateLedgerIds, CancellationToken ct)
    {
        // Duplicates are removed before the query so the Contains list stays small. The result is
        // also distinct, so one ledger shared by several users appears only once.
        var ids = candidateLedgerIds.Distinct().ToList();
        // An empty candidate list returns at once without touching the database.
        if (ids.Count == 0) return [];
        return await db.Users.AsNoTracking()
            .Where(u => u.IsActive && u.PartyLedgerId != null && ids.Contains(u.PartyLedgerId!.Value))
            .Select(u => u.PartyLedgerId!.Value)
            .Distinct()
            .ToListAsync(ct);
    }

    // ---- The bell-page alert helpers ----

    /// <summary>
    /// A dealer alert on their bell page - written only for a ledger that belongs to a portal user.
    /// </summary>
    public static async Task<bool> AddDealerAlertAsync(
        IApplicationDbContext db, Guid companyId, Guid partyLedgerId, Guid voucherId,
        string title, string message, CancellationToken ct)
    {
        // A ledger with no active portal user gets no row, and the caller sees false. The
        // Notification is only added to the context and nothing is saved here, so the caller must
        // save changes.
        if ((await PortalLedgersAsync(db, [partyLedgerId], ct)).Count == 0) return false;
        db.Notifications.Add(new Notification(
            companyId, partyLedgerId, voucherId, title, message, NotificationChannel.InApp, NotificationStatus.Sent));
        return true;
    }

    /// <summary>
    /// The active office users of a company: owners, plus administrators and users who may create
    /// vouchers and have access to the company - never a party-ledger user or the system import
    /// account, and without the excluded user.
    /// </summary>
    public static async Task<List<Guid>> OfficeRecipientsAsync(
        IApplicationDbContext db, Guid companyId, Guid? excludeUserId, CancellationToken ct)
    {
        // Roles are matched by their exact names and permission key, so renaming a role or the
        // permission drops its users from every office alert.
        var ownerRoleIds = await db.Roles.AsNoTracking()
            .Where(r => r.Name == "Owner").Select(r => r.Id).ToListAsync(ct);
        var officeRoleIds = await db.Roles.AsNoTracking()
            .Where(r => r.Name == "Administrator" ||
                        r.RolePermissions.Any(p => p.PermissionKey == "Vouchers.Create"))
            .Select(r => r.Id).ToListAsync(ct);
        // Owners are taken without the company-access check that office users need, so an owner is
        // alerted for every company.
        var ownerUserIds = await db.UserRoles.AsNoTracking()
            .Where(ur => ownerRoleIds.Contains(ur.RoleId))
            .Select(ur => ur.UserId).Distinct().ToListAsync(ct);
        var officeUserIds = await db.UserRoles.AsNoTracking()
            .Where(ur => officeRoleIds.Contains(ur.RoleId))
            .Select(ur => ur.UserId).Distinct().ToListAsync(ct);

        // Party-ledger users and the import account are left out even when they hold an owner or
        // office role.
        var ids = await db.Users.AsNoTracking()
            .Where(u => u.IsActive
                     && u.PartyLedgerId == null
                     && u.Id != SystemUsers.TallyImportUserId
                     && (ownerUserIds.Contains(u.Id)
                         || (officeUserIds.Contains(u.Id) && u.CompanyAccess.Any(c => c.CompanyId == companyId))))
            .Select(u => u.Id)
            .ToListAsync(ct);

        // The person who made the edit has the banner right in front of them already.
        if (excludeUserId is not null) ids.Remove(excludeUserId.Value);
        return ids;
    }

    /// <summary>
    /// One bell row per office recipient for an order event, sharing the voucher link, with the
    /// given kind for the bell badge.
    /// </summary>
    public static async Task<int> AddOfficeOrderAlertsAsync(
        IApplicationDbContext db, Guid companyId, Guid orderVoucherId,
        string title, string message, Guid? excludeUserId, CancellationToken ct,
        StaffNotificationKind kind = StaffNotificationKind.OrderPlaced)
    {
        // Rows are only added to the context, so nothing is stored until the caller saves. The
        // returned count may be zero when no one qualifies or the excluded user was the only
        // recipient.
        var ids = await OfficeRecipientsAsync(db, companyId, excludeUserId, ct);
        foreach (var uid in ids)
            db.StaffNotifications.Add(new StaffNotification(companyId, uid, orderVoucherId, kind, title, message));
        return ids.Count;
    }

    // ---- The order value shared by the alert paths ----

    /// <summary>
    /// An order draft's value incl GST, from each line's value and the GST rate of its stock item.
    /// </summary>
    public static async Task<decimal> OrderValueAsync(
        IApplicationDbContext db, IEnumerable<(Guid StockItemId, decimal Value)> lines, CancellationToken ct)
    {
        var list = lines.ToList();
        // An empty draft is worth 0 and skips the stock-item lookup.
        if (list.Count == 0) return 0m;
        // Each stock item is fetched once, even when several lines share it.
        var ids = list.Select(l => l.StockItemId).Distinct().ToList();
        var gst = await db.StockItems.AsNoTracking()
            .Where(s => ids.Contains(s.Id))
            .Select(s => new { s.Id, s.GstRatePercent })
            .ToDictionaryAsync(s => s.Id, s => s.GstRatePercent, ct);
        // Lines whose stock item was not found get a null GST rate from GetValueOrDefault rather
        // than a rate of zero, and OrderValueMath.Compute decides how to treat them. The two zero
        // arguments are passed as they stand.
        return OrderValueMath.Compute(
            list.Select(l => (l.Value, (decimal?)gst.GetValueOrDefault(l.StockItemId))),
            0m, 0m).Total;
    }
}
