/*
 * Lists the signed-in customer's sales orders, newest first, each with delivery details and money
 * figures. Handle resolves the caller's party ledger from their user record and scopes every query
 * to that ledger: orders with their line amounts, GST rates for the stock items on those lines,
 * checkout discounts and received payments. The final projection joins these in memory by order
 * id. OrderValueMath turns lines and discounts into an order value and payments into paid,
 * awaiting-bank and status figures.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.OrderPayments;
using BranoRel.Application.Features.PartyPortal.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PartyPortal.Queries;

/// <summary>
/// Returns the authenticated customer's orders (Sales Order vouchers) with the headline
/// totals a Party Portal "My Orders" view needs — the checkout-adjusted order value
/// and paid / awaiting-bank figures — with no line items. Scoping is derived from the
/// current user, never from a claim on the request.
/// </summary>
public class GetPartyOrdersQueryHandler
    : IRequestHandler<GetPartyOrdersQuery, IReadOnlyList<PartyOrderSummaryDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetPartyOrdersQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<IReadOnlyList<PartyOrderSummaryDto>> Handle(GetPartyOrdersQuery request, CancellationToken cancellationToken)
    {
        // The guards run in order. No signed-in user or no linked ledger throws
        // UnauthorizedAccessException, and a user id with no user row throws NotFoundException, so
        // no query runs without a ledger.
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException("Authentication required.");
        var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
            ?? throw new NotFoundException(nameof(ApplicationUser), userId);
        var ledgerId = user.PartyLedgerId ?? throw new UnauthorizedAccessException("User is not linked to a party ledger account.");

        // Orders on the same date fall back to creation time, newest first. TotalAmount is the raw
        // sum of line amounts, reported apart from the discounted value computed below.
        var orders = await _db.Vouchers.AsNoTracking()
            .Where(v => v.PartyLedgerId == ledgerId && v.VoucherType.Category == VoucherCategory.SalesOrder)
            .OrderByDescending(v => v.VoucherDate).ThenByDescending(v => v.CreatedAtUtc)
            .Select(v => new
            {
                v.Id, v.VoucherNumber, v.VoucherDate, v.Status, v.Narration, ItemCount = v.ItemLines.Count,
                TotalAmount = v.ItemLines.Sum(l => l.Amount),
                v.DeliveryStatus, v.TrackingNumber, v.CourierName, v.ExpectedDeliveryDate,
                v.DispatchedDate, v.DeliveredDate, v.DeliveryNotes, v.DeliveryVehicleNumber, v.DriverName,
                v.DriverPhoneNumber, v.GpsTrackingId, Lines = v.ItemLines.Select(l => new { l.StockItemId, l.Amount }).ToList()
            })
            .ToListAsync(cancellationToken);

        // Distinct ids keep the GST lookup to one row per stock item, even when many orders share
        // items.
        var stockIds = orders.SelectMany(o => o.Lines).Select(l => l.StockItemId).Distinct().ToList();
        // With no lines at all, the lookup query is skipped and the dictionary stays empty.
        var gstByItem = stockIds.Count == 0 ? new Dictionary<Guid, decimal?>() :
            await _db.StockItems.AsNoTracking().Where(s => stockIds.Contains(s.Id))
                .Select(s => new { s.Id, s.GstRatePercent }).ToDictionaryAsync(s => s.Id, s => s.GstRatePercent, cancellationToken);

        var checkouts = await _db.OrderCheckouts.AsNoTracking()
            .Where(c => c.LedgerId == ledgerId)
            .Select(c => new { c.SalesOrderVoucherId, c.OfferDiscount, c.PointsDiscount })
            .ToListAsync(cancellationToken);
        // When one order has several checkout rows, only the first row in query order supplies the
        // discounts.
        var checkoutByOrder = checkouts.GroupBy(c => c.SalesOrderVoucherId).ToDictionary(g => g.Key, g => g.First());

        // Only payments that actually count against the order.
        var payments = await _db.OrderPayments.AsNoTracking()
            .Where(p => p.LedgerId == ledgerId && p.Status == OrderPaymentStatus.Received)
            .ToListAsync(cancellationToken);
        // Only Received payments are loaded. They are then split per order by CountsAsPaid and
        // IsAwaitingBank, so a payment can count in both, one or neither figure.
        var paymentsByOrder = payments.GroupBy(p => p.SalesOrderVoucherId).ToDictionary(g => g.Key, g => g.ToList());

        return orders.Select(o =>
        {
            var cancelled = o.Status is VoucherStatus.Cancelled;
            // An order without a checkout leaves checkout null, so both discounts fall back to
            // zero.
            checkoutByOrder.TryGetValue(o.Id, out var checkout);
            var value = OrderValueMath.Compute(
                o.Lines.Select(l => (l.Amount, gstByItem.TryGetValue(l.StockItemId, out var r) ? r : null)),
                checkout?.OfferDiscount ?? 0m, checkout?.PointsDiscount ?? 0m);
            // Orders with no received payments get null here, which makes both sums zero.
            var paymentsForOrder = paymentsByOrder.GetValueOrDefault(o.Id);
            var paid = OrderValueMath.Round2(paymentsForOrder?.Where(p => p.CountsAsPaid).Sum(p => p.Amount) ?? 0m);
            var awaitingBank = OrderValueMath.Round2(paymentsForOrder?.Where(p => p.IsAwaitingBank).Sum(p => p.Amount) ?? 0m);
            return new PartyOrderSummaryDto(
                o.Id, o.VoucherNumber, o.VoucherDate, o.Status.ToString(), o.TotalAmount, o.ItemCount, o.DeliveryStatus?.ToString(), o.TrackingNumber, o.CourierName, o.ExpectedDeliveryDate, o.DispatchedDate, o.DeliveredDate, o.DeliveryNotes, o.DeliveryVehicleNumber, o.DriverName, o.DriverPhoneNumber, o.GpsTrackingId,
                value.Total, paid, awaitingBank,
                cancelled ? "Cancelled" : OrderValueMath.PaymentStatus(value.Total, paid),
                cancelled ? SalesOrderCancellation.ReasonFrom(o.Narration) : null);
        }).ToList();
    }
}
