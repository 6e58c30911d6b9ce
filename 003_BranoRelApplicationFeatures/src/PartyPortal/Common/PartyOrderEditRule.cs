/*
 * Decides whether a party may still edit an order voucher. It returns a customer-facing message
 * for the first blocking condition it finds, or null when editing is allowed. The checks run in
 * order: cancelled, converted to invoice, then delivery.
 */
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.PartyPortal.Common;

public static class PartyOrderEditRule
{
    public static string? BlockedReason(Voucher order)
    {
        if (order.Status == Domain.Enums.VoucherStatus.Cancelled)
            return "This order has been cancelled, so it can no longer be changed.";

        if (order.ConvertedToInvoiceVoucherId != null)
            return "Our office has already processed this order, so it can no longer be changed here. Please contact us if you need a change.";

        // A null delivery status does not block editing; only a status that is set to something
        // other than Pending does.
        if (order.DeliveryStatus != null && order.DeliveryStatus != Domain.Enums.DeliveryStatus.Pending)
            return "This order is already being prepared for delivery, so it can no longer be changed here. Please contact us if you need a change.";

        return null;
    }
}
