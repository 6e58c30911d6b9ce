using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.OrderPayments;
using BranoRel.Application.Features.PartyPortal.Common;
using BranoRel.Application.Features.PartyPortal.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PartyPortal.Queries;

/// <summary>
/// Read-only handler: every query is AsNoTracking, and each lookup is scoped to the caller's own
/// party ledger, so another party's order id yields NotFound rather than data.
/// </summary>
public class GetPartyOrderByIdQueryHandler : IRequestHandler<GetPartyOrderByIdQuery, PartyOrderDetailDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetPartyOrderByIdQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<PartyOrderDetailDto> Handle(GetPartyOrderByIdQuery request, CancellationToken cancellationToken)
    {
        // A request with no signed-in user is rejected before any database access.
        var userId = _currentUser.UserId
            ?? throw new UnauthorizedAccessException("Authentication required.");

        var user = await _db.Users.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Identity.ApplicationUser), userId);

        // Users without a party ledger cannot see any orders, so this fails as unauthorized rather
        // than not found.
        var ledgerId = user.PartyLedgerId
            ?? throw new UnauthorizedAccessException("User is not linked to a party ledger account.");

        // The id, ledger and sales-order category must all match; an order of another type or
        // party is reported as not found, the same as a missing id.
        var order = await _db.Vouchers
            .AsNoTracking()
            .Include(v => v.ItemLines)
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.PartyLedgerId == ledgerId
                                      && (int)v.VoucherType.Category == (int)VoucherCategory.SalesOrder, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.Voucher), request.VoucherId);

        // Current item names as a batched lookup: load them separately and stitch them on in memory.
        var stockIds = order.ItemLines.Select(l => l.StockItemId).Distinct().ToList();
        // One query for all distinct stock items instead of one per line; lines whose item no
        // longer exists are simply absent from the dictionary.
        var stock = await _db.StockItems.AsNoTracking()
            .Where(s => stockIds.Contains(s.Id))
            .Select(s => new { s.Id, s.Name, s.GstRatePercent,
                               UnitSymbol = s.Unit != null ? s.Unit.Symbol : null })
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        var itemLines = order.ItemLines.Select(l =>
        {
            // A missing item leaves s null, so the line shows "(item)", no unit and no GST rate.
            stock.TryGetValue(l.StockItemId, out var s);
            // The slip is GST-INCLUSIVE, matching the totals below — Qty × (ex-tax rate + GST).
            var rate = s?.GstRatePercent;
            var net = OrderValueMath.Round2(l.Amount);
            // Tax is only added for a positive rate; a null or zero rate leaves net and gross
            // equal. Example: net 100.00 at 18% gives tax 18.00 and a line total of 118.00.
            var tax = rate is > 0 ? OrderValueMath.Round2(net * rate.Value / 100m) : 0m;
            // The unit rate is shown tax-inclusive and rounded on its own, e.g. 50.00 at 18%
            // becomes 59.00.
            var inclusiveRate = rate is > 0 ? OrderValueMath.Round2(l.Rate * (1m + rate.Value / 100m)) : OrderValueMath.Round2(l.Rate);
            return new PartyOrderDetailLineDto(
                l.StockItemId, s?.Name ?? "(item)", s?.UnitSymbol,
                l.Quantity, l.Rate, rate, inclusiveRate, net,
                OrderValueMath.Round2(net + tax));
        }).ToList();

        // What checkout priced with: the offer and points discounts applied to this order.
        var coupon = await _db.OrderCheckouts.AsNoTracking()
            .Where(c => c.SalesOrderVoucherId == order.Id && c.LedgerId == ledgerId)
            .Select(c => new { c.OfferTitle, c.OfferDiscount, c.PointsDiscount })
            .FirstOrDefaultAsync(cancellationToken);

        // Sums across all lines with their GST rates, with the checkout discounts applied.
        var taxedLines = order.ItemLines.Select(l =>
        {
            // Totals use the same stock lookup as the displayed lines, so both apply the same GST
            // rate per item.
            stock.TryGetValue(l.StockItemId, out var s);
            return (Gross: l.Amount, GstRate: s?.GstRatePercent);
        });
        // With no checkout row both discounts are zero.
        var math = OrderValueMath.Compute(taxedLines,
            offerDiscount: coupon?.OfferDiscount ?? 0,
            pointsDiscount: coupon?.PointsDiscount ?? 0);

        // The Status filter keeps only Received (2) payments.
        // Ints inline, not the enums, per the entity constraint's convention note.
        var payments = await _db.OrderPayments.AsNoTracking()
            .Where(p => p.LedgerId == ledgerId && p.SalesOrderVoucherId == order.Id && (int)p.Status == 2)
            .ToListAsync(cancellationToken);
        // Round2 the sums — PaymentStatus compares against rounded amounts.
        var paidSoFar = OrderValueMath.Round2(payments.Where(p => p.CountsAsPaid).Sum(p => p.Amount));
        var awaitingPayment = OrderValueMath.Round2(payments.Where(p => p.IsAwaitingBank).Sum(p => p.Amount));

        // CANCELLED is a TERMINAL display state. Even when a verified payment is later recorded
        // on the order, the status stays Cancelled rather than flipping back to Unpaid/Paid.
        var isCancelled = order.Status is VoucherStatus.Cancelled;

        // Stays null when the order has not been converted, or when the invoice is not on the
        // caller's ledger.
        string? invoiceNumber = null;
        if (order.ConvertedToInvoiceVoucherId is { } invoiceId)
        {
            invoiceNumber = await _db.Vouchers.AsNoTracking()
                .Where(v => v.Id == invoiceId && v.PartyLedgerId == ledgerId)
                .Select(v => v.VoucherNumber)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // Staff-posted updates on this order, oldest first. The party can only ever see
        // notifications carrying their own PartyLedgerId.
        var updates = await _db.Notifications.AsNoTracking()
            .Where(n => n.PartyLedgerId == ledgerId && n.VoucherId == order.Id
                        && n.Channel == Domain.Entities.Notifications.NotificationChannel.InApp)
            .OrderBy(n => n.CreatedAtUtc)
            .Select(n => new PartyOrderUpdateDto(n.Title, n.Message, n.CreatedAtUtc))
            .ToListAsync(cancellationToken);

        // One rule supplies both the editable flag and the reason: the order is editable exactly
        // when no reason is returned.
        var editBlocked = PartyOrderEditRule.BlockedReason(order);
        // The argument order must follow the PartyOrderDetailDto constructor's positional
        // parameters; several neighbouring values share a type, so a swap would still compile.
        return new PartyOrderDetailDto(
            order.Id,
            order.VoucherNumber,
            order.VoucherDate,
            order.Status.ToString(),
            // A cancelled order's narration carries the cancellation reason, surfaced separately below.
            isCancelled ? null : order.Narration,
            itemLines,
            math.Subtotal,
            math.Gst,
            coupon?.OfferTitle,
            math.OfferDiscount,
            math.PointsDiscount,
            math.Total,
            paidSoFar,
            awaitingPayment,
            isCancelled ? "Cancelled" : OrderValueMath.PaymentStatus(math.Total, paidSoFar),
            // Fulfillment tracking.
            order.DeliveryStatus?.ToString(),
            order.TrackingNumber,
            order.CourierName,
            order.ExpectedDeliveryDate,
            order.DispatchedDate,
            order.DeliveredDate,
            order.DeliveryNotes,
            order.DeliveryVehicleNumber,
            order.DriverName,
            order.DriverPhoneNumber,
            order.GpsTrackingId,
            invoiceNumber,
            isCancelled ? SalesOrderCancellation.ReasonFrom(order.Narration) : null,
            updates,
            editBlocked is null,
            editBlocked);
    }
}
