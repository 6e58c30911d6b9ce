/*
 * Handles a voucher delivery-status event by loading the voucher, its party ledger and the
 * company, all scoped to the event's company id, and returning without writing anything if any is
 * missing. It builds a title and body from the new status and appends dispatch details for the
 * dispatched or out-for-delivery states. It then stages an in-app row and, if the company allows
 * it, a WhatsApp attempt row recording Sent, Skipped or Failed. All rows stay staged until the
 * single final save.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Notifications.Common;
using BranoRel.Domain.Entities.Notifications;
using BranoRel.Domain.Enums;
using BranoRel.Domain.Events;
using BranoRel.Shared.Text;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.Notifications.EventHandlers;

/// <summary>
/// Reacts to a voucher's delivery status changing by notifying the buyer:
/// an in-app notification (always) and a WhatsApp message (when the company has
/// opted in; skipped when no usable phone number is on file). Each attempt — in-app
/// and WhatsApp — gets its own <see cref="Notification"/> audit row.
/// </summary>
public class SendDeliveryStatusNotificationHandler : INotificationHandler<DomainEventNotification<VoucherDeliveryStatusChangedEvent>>
{
    private readonly IApplicationDbContext _db;
    private readonly IWhatsAppNotificationSender _whatsApp;
    private readonly ILogger<SendDeliveryStatusNotificationHandler> _logger;

    public SendDeliveryStatusNotificationHandler(
        IApplicationDbContext db,
        IWhatsAppNotificationSender whatsApp,
        ILogger<SendDeliveryStatusNotificationHandler> logger)
    {
        _db = db;
        _whatsApp = whatsApp;
        _logger = logger;
    }

    public async Task Handle(DomainEventNotification<VoucherDeliveryStatusChangedEvent> notification, CancellationToken cancellationToken)
    {
        var evt = notification.DomainEvent;

        // Matching CompanyId as well as Id keeps the lookup inside the event's company. A voucher
        // with no party ledger has no recipient, so the handler stops here.
        var voucher = await _db.Vouchers.FirstOrDefaultAsync(v => v.Id == evt.VoucherId && v.CompanyId == evt.CompanyId, cancellationToken);
        if (voucher is null || voucher.PartyLedgerId is not { } partyLedgerId) return;

        var ledger = await _db.Ledgers.FirstOrDefaultAsync(l => l.Id == partyLedgerId && l.CompanyId == evt.CompanyId, cancellationToken);
        if (ledger is null) return;
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == evt.CompanyId, cancellationToken);
        if (company is null) return;

        // Any status missing from BuildMessage's switch gets the generic "Order update" text, so
        // the handler never fails on a new enum value.
        var (title, baseBody) = BuildMessage(voucher.VoucherNumber, evt.NewStatus);

        // When the order is actually out for delivery, pass along whatever dispatch details the
        // admin entered (vehicle, driver, expected date, integrated GPS tracking).
        if (evt.NewStatus is DeliveryStatus.Dispatched or DeliveryStatus.OutForDelivery)
        {
            // A null summary appends nothing. Otherwise the summary is wrapped in parentheses
            // after the sentence, giving for example "Good news! Your order #V1 has been
            // dispatched. (summary)".
            var dispatchSummary = OrderNotifications.DispatchSummary(
                voucher.DeliveryVehicleNumber, voucher.DriverName, voucher.DriverPhoneNumber, voucher.ExpectedDeliveryDate);
            if (dispatchSummary is not null)
                baseBody += $" ({dispatchSummary})";
            if (!string.IsNullOrWhiteSpace(voucher.GpsTrackingId))
                baseBody += " Track the vehicle live from My Orders.";
        }

        // The in-app row is marked Sent as soon as it is staged, because storing it is the whole
        // delivery for this channel.
        _db.Notifications.Add(new Notification(
            evt.CompanyId,
            partyLedgerId,
            evt.VoucherId,
            title,
            baseBody,
            NotificationChannel.InApp,
            NotificationStatus.Sent));

        if (company.WhatsappNotificationsEnabled)
        {
            // The first number that normalizes to non-null wins, in this order: ledger phone, then
            // buyer phone, then consignee phone. If all three are unusable, the attempt is
            // skipped.
            var phone = PhoneNumberNormalizer.ToIndianE164(ledger.PhoneNumber)
                        ?? PhoneNumberNormalizer.ToIndianE164(voucher.BuyerPhoneNumber)
                        ?? PhoneNumberNormalizer.ToIndianE164(voucher.ConsigneePhoneNumber);

            NotificationStatus waStatus;
            if (phone is null)
            {
                waStatus = NotificationStatus.Skipped;
                _logger.LogInformation("Skipping WhatsApp delivery notification for voucher {VoucherId} - no usable phone number on file.", evt.VoucherId);
            }
            else
            {
                // Only the body is sent to WhatsApp; the title is kept solely on the audit row. A
                // failed result is logged and recorded rather than thrown, so the in-app row is
                // still saved.
                var result = await _whatsApp.SendAsync(company, phone, baseBody, cancellationToken);
                waStatus = result.Success ? NotificationStatus.Sent : NotificationStatus.Failed;
                if (!result.Success)
                    _logger.LogInformation("WhatsApp delivery notification failed for voucher {VoucherId}: {Error}", evt.VoucherId, result.ErrorMessage);
            }

            _db.Notifications.Add(new Notification(
                evt.CompanyId,
                partyLedgerId,
                evt.VoucherId,
                title,
                baseBody,
                NotificationChannel.WhatsApp,
                waStatus));
        }

        // One save commits the in-app row and any WhatsApp row together.
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// For example, Delivered with voucher number "INV-7" yields the title "Order delivered" and a
    /// body beginning "Your order #INV-7 has been delivered."
    /// </summary>
    private static (string Title, string Message) BuildMessage(string voucherNumber, DeliveryStatus status) =>
        status switch
        {
            DeliveryStatus.Pending => ("Order received", $"Your order #{voucherNumber} has been received and is pending processing."),
            DeliveryStatus.Processing => ("Order is being processed", $"Your order #{voucherNumber} is now being processed."),
            DeliveryStatus.Dispatched => ("Order dispatched", $"Good news! Your order #{voucherNumber} has been dispatched."),
            DeliveryStatus.OutForDelivery => ("Out for delivery", $"Your order #{voucherNumber} is out for delivery today."),
            DeliveryStatus.Delivered => ("Order delivered", $"Your order #{voucherNumber} has been delivered. Thank you for shopping with us!"),
            DeliveryStatus.Cancelled => ("Order delivery cancelled", $"The delivery for your order #{voucherNumber} has been cancelled. Please contact us for details."),
            _ => ("Order update", $"There's an update on your order #{voucherNumber}.")
        };
}
