using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.OrderPayments;

/// <summary>
/// The single place a Sales Order's payments are loaded and its balance computed.
///
/// The order value is computed from the order's lines and each stock item's GST rate with
/// <see cref="OrderValueMath.Compute"/>; the offer and points discounts are read off the stored
/// <see cref="OrderCheckout"/>, and count as zero where the order has no checkout.
/// </summary>
public static class OrderPaymentSummaryBuilder
{
    public static async Task<LoadedOrderPayment> LoadAsync(
        IApplicationDbContext db,
        Guid companyId,
        Guid voucherId,
        CancellationToken ct)
    {
        // The order.
        var order = await db.Vouchers.AsNoTracking()
            .Where(x => x.Id == voucherId && x.CompanyId == companyId)
            .Select(x => new
            {
                x.Id, x.VoucherNumber, x.VoucherDate, x.Status, x.PartyLedgerId, x.BuyerName,
                Category = x.VoucherType.Category,
                Lines = x.ItemLines.Select(l => new { l.StockItemId, l.Amount }).ToList()
            })
            .FirstOrDefaultAsync(ct);

        if (order is null)
            throw new NotFoundException(nameof(Voucher), voucherId);
        if (order.Category != VoucherCategory.SalesOrder)
            throw new ConflictException("Payments can only be taken against a Sales Order.");

        var company = await db.Companies.AsNoTracking()
            .Where(c => c.Id == companyId)
            .Select(c => new
            {
                c.Name, c.UpiId, c.UpiPayeeName, c.PaymentGatewayKeyId, c.PaymentGatewayKeySecret
            })
            .FirstOrDefaultAsync(ct);

        if (company is null)
            throw new NotFoundException(nameof(Company), companyId);

        // GST per stock item, to price each line.
        var stockIds = order.Lines.Select(l => l.StockItemId).Distinct().ToList();

        var gstByItem = await db.StockItems.AsNoTracking()
            .Where(s => stockIds.Contains(s.Id))
            .Select(s => new { s.Id, s.GstRatePercent })
            .ToDictionaryAsync(s => s.Id, s => s.GstRatePercent, ct);

        // The stored checkout. Absent for a hand-entered order — its discounts are then zero.
        var checkout = await db.OrderCheckouts.AsNoTracking()
            .Where(c => c.SalesOrderVoucherId == voucherId)
            .Select(c => new { c.OfferTitle, c.OfferDiscount, c.PointsDiscount })
            .FirstOrDefaultAsync(ct);

        // A line whose stock item was not found gets a null GST rate rather than being dropped.
        var lines = order.Lines.Select(l => (
            Amount: l.Amount,
            GstRatePercent: gstByItem.TryGetValue(l.StockItemId, out var gst) ? gst : null));

        // A missing checkout, or a null discount on one, counts as zero discount.
        var offerDiscount = checkout?.OfferDiscount ?? 0m;
        var pointsDiscount = checkout?.PointsDiscount ?? 0m;
        var value = OrderValueMath.Compute(lines, offerDiscount, pointsDiscount);

        var payments = await db.OrderPayments.AsNoTracking()
            .Where(p => p.SalesOrderVoucherId == voucherId && p.CompanyId == companyId
                        && p.Status == OrderPaymentStatus.Received)
            .OrderBy(p => p.ReceivedAtUtc)
            .ToListAsync(ct);

        // The receipt voucher number behind each payment that produced one, so Orders can link
        // straight to it. One query for the set, not one per payment.
        var receiptIds = payments
            .Where(p => p.ReceiptVoucherId.HasValue)
            .Select(p => p.ReceiptVoucherId!.Value)
            .ToList();

        // Skipping the query on an empty set avoids sending an empty Contains list. A receipt id
        // with no matching voucher is tolerated later and reports no number.
        var receiptNumbers = receiptIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Vouchers.AsNoTracking()
                .Where(r => receiptIds.Contains(r.Id))
                .ToDictionaryAsync(r => r.Id, r => r.VoucherNumber, ct);

        // Paid and pending are summed from the flags, not from Status. Every loaded row is already
        // Completed, so a payment may count in one, both or neither total depending on
        // CountsAsPaid and IsAwaitingBank.
        var paid = OrderValueMath.Round2(payments.Where(p => p.CountsAsPaid).Sum(p => p.Amount));
        var pending = OrderValueMath.Round2(payments.Where(p => p.IsAwaitingBank).Sum(p => p.Amount));
        // Due is worked from paid only, so an amount still awaiting the bank does not reduce the
        // balance.
        var due = OrderValueMath.BalanceDue(value.Total, paid);

        string? cannotPayReason = null;
        // The checks run in order and only the first reason is kept, so a cancelled order that is
        // also fully paid reports as cancelled.
        if (order.Status is VoucherStatus.Cancelled)
            cannotPayReason = "This order is cancelled.";
        else if (order.PartyLedgerId is null)
            cannotPayReason = "This order is not linked to a customer account.";
        else if (value.Total <= 0.005m)
            cannotPayReason = "This order has no value to pay.";
        else if (due <= 0.005m)
            cannotPayReason = "This order is fully paid.";

        // A blank UPI id becomes null and also suppresses the payee name, so the pair is shown
        // together or not at all.
        var upiId = string.IsNullOrWhiteSpace(company.UpiId) ? null : company.UpiId.Trim();

        var summary = new OrderPaymentSummaryDto(
            order.Id,
            order.VoucherNumber,
            order.VoucherDate,
            order.BuyerName,
            value.Subtotal,
            value.Gst,
            checkout?.OfferTitle,
            value.OfferDiscount,
            value.PointsDiscount,
            value.Total,
            paid,
            pending,
            due,
            OrderValueMath.PaymentStatus(value.Total, paid),
            cannotPayReason == null,
            cannotPayReason,
            company.Name,
            upiId,
            upiId == null ? null : company.UpiPayeeName,
            !string.IsNullOrWhiteSpace(company.PaymentGatewayKeyId) && !string.IsNullOrWhiteSpace(company.PaymentGatewayKeySecret),
            payments.Select(p => new OrderPaymentDto(
                p.Id,
                p.Method.ToString(),
                p.ReconStatus.ToString(),
                p.Amount,
                p.Reference,
                p.ReceiptVoucherId,
                p.ReceiptVoucherId.HasValue && receiptNumbers.TryGetValue(p.ReceiptVoucherId.Value, out var receiptNo) ? receiptNo : null,
                p.ReceivedAtUtc,
                p.RecordedBy,
                p.ReconNote)).ToList());

        // The party ledger id is returned alongside the summary because the DTO does not carry it.
        return new LoadedOrderPayment(summary, order.PartyLedgerId, companyId);
    }

    /// <summary>
    /// Checks a proposed amount against what is owed.
    /// Returns the amount rounded to paise. Throws on an order that cannot be paid or a bad figure.
    /// </summary>
    public static decimal ValidateAmount(OrderPaymentSummaryDto summary, decimal amount)
    {
        // Refusal reuses the reason from LoadAsync, so the message matches what the summary
        // showed.
        if (!summary.CanPay)
            throw new ConflictException(summary.CannotPayReason ?? "This order cannot be paid.");

        var rounded = OrderValueMath.Round2(amount);

        // Rounding happens before this check, so 0.004 rounds to 0.00 and is rejected as
        // non-positive.
        if (rounded <= 0)
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["Amount"] = ["Enter an amount greater than zero."]
            });

        // The half-paisa margin accepts an amount equal to the balance despite decimal noise. With
        // a balance of 100.00, an amount of 100.00 passes and 100.01 fails.
        if (rounded > summary.BalanceDue + 0.005m)
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["Amount"] = [$"The amount cannot be more than the balance due of {summary.BalanceDue:N2}."]
            });

        return rounded;
    }
}
