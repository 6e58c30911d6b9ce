/*
 * Places a portal sales order for the signed-in user's customer ledger and returns it with its
 * pricing, discounts, tax and credit figures. Handle checks identity and party type, picks the
 * company's Sales Order voucher type, and returns the existing order when the idempotency key
 * already matches one. Otherwise it prices the lines, pre-checks any points request, runs a credit
 * check, and creates the voucher through CreateVoucherCommand. After that it applies the best
 * offer and redeems points, and saves a checkout memo in one save that is allowed to fail.
 * AlreadyPlacedAsync rebuilds the same response from the stored voucher, memo and point
 * transactions.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.OrderPayments;
using BranoRel.Application.Features.PartyPortal.Common;
using BranoRel.Application.Features.PartyPortal.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PartyPortal.Commands;

/// <summary>
/// Places a sales order raised by the signed-in party on the online portal.
///
/// The party's own ledger is the buyer; the order is recorded as a Sales Order voucher by
/// reusing the standard Vouchers flow (<see cref="CreateVoucherCommand"/>).
///
/// Every line's rate and totals come from the server-side pricing lookup
/// (<see cref="PartyOrderRules.PriceLinesAsync"/>). The order is idempotency-keyed per party,
/// so resubmitting the same request cannot raise a second order — it returns the one already placed.
/// </summary>
public class CreatePartyOrderCommandHandler : IRequestHandler<CreatePartyOrderCommand, PartyOrderDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    /// <summary>
    /// Sends CreateVoucherCommand and is also handed to PartyOrderRules for pricing and the credit
    /// check.
    /// </summary>
    private readonly ISender _sender;

    public CreatePartyOrderCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, ISender sender)
    {
        _db = db;
        _currentUser = currentUser;
        _sender = sender;
    }

    /// <summary>
    /// Every check that can reject the request runs before the voucher is created. Once
    /// CreateVoucherCommand returns, any failure in the offer, points or memo steps only drops
    /// those extras and never undoes the order.
    /// </summary>
    public async Task<PartyOrderDto> Handle(CreatePartyOrderCommand request, CancellationToken cancellationToken)
    {
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException("Authentication required.");

        var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
            ?? throw new BranoRel.Shared.Exceptions.NotFoundException("ApplicationUser", userId);
        // A user with no linked party ledger is refused as unauthorized rather than not found, so
        // portal access depends on that link.
        var ledgerId = user.PartyLedgerId ?? throw new UnauthorizedAccessException("User is not linked to a party ledger account.");
        var ledger = await _db.Ledgers.AsNoTracking().FirstOrDefaultAsync(l => l.Id == ledgerId, cancellationToken)
            ?? throw new BranoRel.Shared.Exceptions.NotFoundException("Ledger", ledgerId);

        // All of the company's account groups are loaded so PartyTypeResolver can work out the
        // ledger's type from its group; only the exact result "Customer" may order.
        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == ledger.CompanyId)
            .ToListAsync(cancellationToken);
        if (PartyTypeResolver.Resolve(ledger.AccountGroupId, groups) != "Customer")
            throw new UnauthorizedAccessException("Only customer accounts can place a sales order through the portal.");

        // Descending on IsDefault puts a default type (true) first, and the oldest created wins
        // ties. With no Sales Order type at all, the request fails as not found.
        var salesOrderType = await _db.VoucherTypes.AsNoTracking()
            .Where(vt => vt.CompanyId == ledger.CompanyId && vt.Category == VoucherCategory.SalesOrder)
            .OrderByDescending(vt => vt.IsDefault)
            .ThenBy(vt => vt.CreatedAtUtc)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new BranoRel.Shared.Exceptions.NotFoundException("VoucherType", "Sales Order");

        // The key is built whether or not a client request id was sent, but the duplicate lookup
        // below runs only when one was sent.
        var idempotencyKey = PartyOrderLimits.OrderKey(userId, request.ClientRequestId);

        if (request.ClientRequestId is { } _)
        {
            // The match also requires the same company and the same party ledger, so a key can
            // only return this party's own order.
            var existingId = await _db.Vouchers.AsNoTracking()
                .Where(v => v.CompanyId == ledger.CompanyId
                            && v.IdempotencyKey == idempotencyKey
                            && v.PartyLedgerId == ledger.Id)
                .Select(v => (Guid?)v.Id)
                .FirstOrDefaultAsync(cancellationToken);
            if (existingId is { } existing)
                return await AlreadyPlacedAsync(existing, ledger, cancellationToken);
        }

        // Distinct lets the same item appear on several lines and still count once. A count
        // mismatch then means at least one id is unknown, inactive or belongs to another company.
        var stockItemIds = request.Items.Select(i => i.StockItemId).Distinct().ToList();
        var stockItems = await _db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == ledger.CompanyId && s.IsActive && stockItemIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, cancellationToken);
        if (stockItems.Count != stockItemIds.Count)
            throw new BranoRel.Shared.Exceptions.NotFoundException("StockItem", "one or more of the selected items is not available for this company.");

        var lines = await PartyOrderRules.PriceLinesAsync(_sender, ledger, stockItems, request.Items, null, cancellationToken);

        // This pre-check runs before the voucher exists, so a bad points request stops the order
        // from being placed. When redemption is disabled or the rate is zero, the request is
        // ignored quietly.
        if (request.RedeemPoints > 0)
        {
            var rewardSettings = await BranoRel.Application.Features.Loyalty.Common.RewardPointsSettingsHelper
                .GetOrCreateAsync(_db, ledger.CompanyId, cancellationToken);
            if (rewardSettings.IsEnabled && rewardSettings.RedemptionRupeesPerPoint > 0)
            {
                // The balance is the sum of every point transaction for this ledger, and an empty
                // history sums to 0.
                var balance = await _db.RewardPointTransactions.AsNoTracking()
                    .Where(t => t.CompanyId == ledger.CompanyId && t.LedgerId == ledger.Id)
                    .SumAsync(t => (int?)t.Points, cancellationToken) ?? 0;
                // Worked case: with a minimum of 100, a balance of 250 and a request of 300, the
                // first two checks pass and the third rejects with "You only have 250 points".
                var minimum = System.Math.Max(rewardSettings.MinRedeemablePoints, 0);
                if (balance < minimum)
                    throw new FluentValidation.ValidationException(
                        $"Points can be redeemed once you have at least {minimum:N0} points. You have {System.Math.Max(balance, 0):N0} right now.");
                if (request.RedeemPoints < minimum)
                    throw new FluentValidation.ValidationException(
                        $"The minimum you can redeem is {minimum:N0} points. Enter {minimum:N0} or more, or clear the points to place the order without them.");
                if (request.RedeemPoints > balance)
                    throw new FluentValidation.ValidationException(
                        $"You only have {System.Math.Max(balance, 0):N0} points to redeem.");
            }
        }

        // Gross order value before any offer or points discount, used only for the credit check;
        // the discounts are not yet known at this point.
        var orderGross = OrderValueMath.Compute(lines.Select(l => (l.Amount, stockItems[l.StockItemId].GstRatePercent)), 0m, 0m).Total;
        var (currentOutstanding, creditWarning) = await PartyOrderRules.CheckCreditAsync(
            _db, _sender, ledger, orderGross, orderGross, cancellationToken);

        var voucher = await _sender.Send(new CreateVoucherCommand(
            CompanyId: ledger.CompanyId,
            VoucherTypeId: salesOrderType.Id,
            VoucherDate: BusinessClock.Today,
            Narration: request.Narration,
            ReferenceNumber: null,
            ManualVoucherNumber: null,
            IdempotencyKey: idempotencyKey,
            Lines: new List<VoucherLineInput>(),
            ItemLines: lines,
            PartyLedgerId: ledger.Id), cancellationToken);

        // The response lines come from what the voucher flow saved, not from the priced input
        // lines.
        var savedLines = voucher.ItemLines
            .Select(l => new PartyOrderLineDto(l.StockItemId, l.StockItemName, l.UnitSymbol, l.Quantity, l.Rate, l.Amount))
            .ToList();
        var subTotal = savedLines.Sum(l => l.Amount);
        // The offer is chosen against the saved subtotal, after the order exists.
        var (acceptedOfferTitle, acceptedOfferDiscount) = await PartyOrderRules.BestOfferAsync(_db, ledger.CompanyId, subTotal, cancellationToken);

        var pointsRedeemed = 0;
        var pointsDiscount = 0m;
        if (request.RedeemPoints > 0)
        {
            try
            {
                var rewardSettings = await BranoRel.Application.Features.Loyalty.Common.RewardPointsSettingsHelper
                    .GetOrCreateAsync(_db, ledger.CompanyId, cancellationToken);
                if (rewardSettings.IsEnabled && rewardSettings.RedemptionRupeesPerPoint > 0)
                {
                    // The balance is read again after the voucher exists. Only the minimum is
                    // re-checked here; a shortfall against the request is now capped rather than
                    // rejected.
                    var balance = await _db.RewardPointTransactions
                        .Where(t => t.CompanyId == ledger.CompanyId && t.LedgerId == ledger.Id)
                        .SumAsync(t => (int?)t.Points, cancellationToken) ?? 0;
                    if (balance >= rewardSettings.MinRedeemablePoints)
                    {
                        var pointValueRate = await BranoRel.Application.Features.Loyalty.Common.RewardPointsRedemptionSlabHelper
                            .ResolveRateAsync(_db, ledger.CompanyId, request.RedeemPoints, rewardSettings.RedemptionRupeesPerPoint, cancellationToken);
                        // Points may cover only what is left after the offer. Example: subtotal
                        // 1000, offer 100, rate 0.5 gives a cap of 900 and maxByCap 1800. A
                        // request of 500 against a balance of 300 then redeems 300 points for a
                        // 150.00 discount.
                        var redeemCap = subTotal - acceptedOfferDiscount;
                        // A zero rate allows no points. A negative cap makes maxByCap negative,
                        // which the check for more than zero then skips.
                        var maxByCap = pointValueRate > 0 ? (int)System.Math.Floor(redeemCap / pointValueRate) : 0;
                        pointsRedeemed = System.Math.Min(request.RedeemPoints, System.Math.Min(balance, maxByCap));
                        if (pointsRedeemed > 0)
                        {
                            pointsDiscount = System.Math.Round(pointsRedeemed * pointValueRate, 2, MidpointRounding.AwayFromZero);
                            // Negative — removes from the customer's balance (rides the outer save below).
                            _db.RewardPointTransactions.Add(new BranoRel.Domain.Entities.Loyalty.RewardPointTransaction(
                                ledger.CompanyId, ledger.Id, -pointsRedeemed,
                                BranoRel.Domain.Entities.Loyalty.RewardPointTransactionType.Redemption,
                                voucher.Id, "Redeemed at checkout for order " + voucher.VoucherNumber));
                        }
                    }
                }
            }
            catch
            {
                // Any failure in this block places the order without points; the pre-check above
                // has already given the user its error messages.
                pointsRedeemed = 0;
                pointsDiscount = 0;
            }
        }

        try
        {
            // The memo stores the offer and points discount against the order, and
            // AlreadyPlacedAsync later reads it back. The point transaction added above is written
            // by this same save.
            _db.OrderCheckouts.Add(new OrderCheckout(
                ledger.CompanyId, voucher.Id, ledger.Id, "Portal",
                acceptedOfferTitle, acceptedOfferDiscount, pointsDiscount));
            await _db.SaveChangesAsync(cancellationToken);
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            // The order itself is placed; the offer/points memo is best-effort — detach the unsaved
            // entries and always return the order.
            foreach (var e in _db.ChangeTracker.Entries().Where(e => e.State == Microsoft.EntityFrameworkCore.EntityState.Added
                         && (e.Entity is BranoRel.Domain.Entities.Accounting.OrderCheckout or BranoRel.Domain.Entities.Loyalty.RewardPointTransaction)).ToList())
                e.State = Microsoft.EntityFrameworkCore.EntityState.Detached;
            // These are reset so the response matches what was stored: no memo and no redemption.
            // Cancellation is not caught and propagates.
            acceptedOfferTitle = null;
            acceptedOfferDiscount = 0m;
            pointsRedeemed = 0;
            pointsDiscount = 0m;
        }

        // GST is recomputed with both discounts. A line whose item is missing from the dictionary
        // passes a null rate.
        var totals = OrderValueMath.Compute(
            savedLines.Select(l => (l.Amount, stockItems.TryGetValue(l.StockItemId, out var s) ? s.GstRatePercent : null)),
            acceptedOfferDiscount, pointsDiscount);
        // Payable never goes below zero, even if the discounts exceed the subtotal.
        var payable = System.Math.Max(subTotal - acceptedOfferDiscount - pointsDiscount, 0m);
        return new PartyOrderDto(
            voucher.Id, voucher.VoucherNumber, voucher.VoucherDate, voucher.Status.ToString(),
            subTotal, savedLines, subTotal, acceptedOfferTitle, acceptedOfferDiscount, pointsRedeemed, pointsDiscount, payable,
            currentOutstanding, ledger.CreditLimit,
            creditWarning,
            totals.Gst,
            totals.Total);
    }

    /// <summary>
    /// Rebuilds the response for a retried request. The outstanding balance is reported as 0 and
    /// the credit warning as null, because no credit check is run here.
    /// </summary>
    private async Task<PartyOrderDto> AlreadyPlacedAsync(Guid orderId, Domain.Entities.Accounting.Ledger ledger, CancellationToken ct)
    {
        // FirstAsync throws if the voucher found by the key lookup no longer exists.
        var v = await _db.Vouchers.AsNoTracking()
            .Include(x => x.ItemLines)
            .FirstAsync(x => x.Id == orderId, ct);
        var savedLines = v.ItemLines.ToList();
        var ids = savedLines.Select(l => l.StockItemId).Distinct().ToList();
        // Items are matched by id alone, with no company or IsActive filter, so a later
        // deactivated item still shows its name. An item that cannot be found yields an empty
        // name, a null unit and a null GST rate.
        var items = await _db.StockItems.AsNoTracking()
            .Where(s => ids.Contains(s.Id))
            .Select(s => new { s.Id, s.Name, s.GstRatePercent, Unit = s.Unit != null ? s.Unit.Symbol : null })
            .ToDictionaryAsync(s => s.Id, ct);
        var lineDtos = savedLines.Select(l => new PartyOrderLineDto(
            l.StockItemId,
            items.TryGetValue(l.StockItemId, out var s) ? s.Name : "",
            s?.Unit,
            l.Quantity, l.Rate, l.Amount)).ToList();
        var subTotal = lineDtos.Sum(l => l.Amount);

        // Whatever offer/points were applied when this order was first placed, read back from the
        // checkout memo, so a retry returns the same numbers the first response did. An order with no
        // memo saved applied no offer and no points.
        var checkout = await _db.OrderCheckouts.AsNoTracking()
            .FirstOrDefaultAsync(c => c.SalesOrderVoucherId == orderId, ct);
        var offerTitle = checkout?.OfferTitle;
        var offerDiscount = checkout?.OfferDiscount ?? 0m;
        // Redeemed points are the negative transactions sourced from this voucher, summed and then
        // negated. With none, the result is 0.
        var pointsRedeemed = await _db.RewardPointTransactions.AsNoTracking()
            .Where(t => t.SourceVoucherId == orderId && t.Points < 0)
            .SumAsync(t => (int?)t.Points, ct) ?? 0;
        pointsRedeemed = -pointsRedeemed;
        var pointsDiscount = checkout?.PointsDiscount ?? 0m;

        // Recomputed here too (offer + points unchanged) so a retry shows the same GST line as the
        // first response did.
        var totals = OrderValueMath.Compute(
            lineDtos.Select(l => (l.Amount, items.TryGetValue(l.StockItemId, out var s) ? s.GstRatePercent : null)),
            offerDiscount, pointsDiscount);
        var payable = System.Math.Max(subTotal - offerDiscount - pointsDiscount, 0m);
        return new PartyOrderDto(
            v.Id, v.VoucherNumber, v.VoucherDate, v.Status.ToString(),
            subTotal, lineDtos, subTotal, offerTitle, offerDiscount, pointsRedeemed, pointsDiscount, payable,
            0m, ledger.CreditLimit,
            null,
            totals.Gst,
            totals.Total);
    }
}
