using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PartyPortal.Commands;
using BranoRel.Application.Features.PartyPortal.Dtos;
using BranoRel.Application.Features.PartyPortal.Queries;
using BranoRel.Application.Features.PriceLists.Queries;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Domain.Entities.PartyPortal;
using BranoRel.Domain.Enums;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PartyPortal.Common;

/// <summary>
/// The commercial rules of a party order — pricing, offers, credit and
/// reward points — kept in one place so every path that builds an order
/// makes the SAME decisions.
/// </summary>
public static class PartyOrderRules
{
    /// <summary>
    /// The account's price per item, read through the canonical rate rule —
    /// keep-rate first, then the negotiated rate, then the last-billed rate,
    /// then the master rate.
    ///
    /// A keep-rate held for an item is honoured before anything else, so the
    /// order is priced AT the rate that was promised rather than being priced
    /// away by the negotiated/last-billed/master ladder.
    /// </summary>
    public static async Task<List<VoucherItemLineInput>> PriceLinesAsync(
        ISender sender,
        Ledger ledger,
        IReadOnlyDictionary<Guid, StockItem> stockItems,
        IEnumerable<PartyOrderItemInput> items,
        IReadOnlyDictionary<Guid, decimal>? keepRates,
        CancellationToken ct)
    {
        // Pricing is fetched once per order and shared by every line.
        var pricing = await sender.Send(
            new GetCustomerActivePricingQuery(ledger.CompanyId, ledger.Id), ct);

        return items.Select(item =>
        {
            // Throws KeyNotFoundException if the caller has not loaded every ordered stock item
            // into the map.
            var stock = stockItems[item.StockItemId];

            decimal rate;
            // A keep-rate of zero or less counts as absent, so the item falls through to the
            // normal ladder.
            if (keepRates is not null
                && keepRates.TryGetValue(item.StockItemId, out var keepRate)
                && keepRate > 0m)
            {
                rate = keepRate;
            }
            else
            {
                // When no negotiated rate exists, TryGetValue leaves the default value for the
                // type.
                pricing.ItemRates.TryGetValue(item.StockItemId, out var negotiated);
                // Null when there is no last-billed map or no entry for the item, so the resolver
                // can skip that step.
                decimal? lastBilled = pricing.LastBilledRates is not null
                    && pricing.LastBilledRates.TryGetValue(item.StockItemId, out var billed)
                        ? billed
                        : null;
                rate = OrderRateResolver.Resolve(negotiated, lastBilled, stock.SalesRate).Rate;
            }

            // Price is decided — there is no "price on request" any more.
            if (rate <= 0m)
                throw new ValidationException(
                    $"\"{stock.Name}\" has no price set yet, so it cannot be ordered. " +
                    "Please contact us to get it priced.");

            // Each line is rounded to paise, halves away from zero. For example, 3 × 33.335 =
            // 100.005 becomes 100.01.
            var amount = Math.Round(rate * item.Quantity, 2, MidpointRounding.AwayFromZero);
            return new VoucherItemLineInput(item.StockItemId, item.Quantity, rate, amount, null);
        }).ToList();
    }

    /// <summary>
    /// The best active offer applying to this order, as its title and
    /// discount amount. Additive: zero when nothing qualifies.
    /// </summary>
    public static async Task<(string? OfferTitle, decimal Discount)> BestOfferAsync(
        IApplicationDbContext db, Guid companyId, decimal subtotal, CancellationToken ct)
    {
        // Offer filtering runs in memory because IsApplicableOn and ComputeDiscount are methods on
        // the entity.
        try
        {
            var today = BusinessClock.Today;
            var best = (await db.Offers.AsNoTracking()
                    .Where(o => o.CompanyId == companyId && o.IsActive)
                    .ToListAsync(ct))
                .Where(o => o.IsApplicableOn(today, subtotal))
                .Select(o => new { Offer = o, Discount = o.ComputeDiscount(subtotal) })
                .OrderByDescending(x => x.Discount)
                .FirstOrDefault();
            // A winning offer that works out to no discount is reported as no offer.
            return best is { Discount: > 0m }
                ? (best.Offer.Title, best.Discount)
                : (null, 0m);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation means the order gets no discount and is not
            // blocked.
            return (null, 0m);
        }
    }

    /// <summary>
    /// The party's outstanding balance and what they could owe after this
    /// order. Advisory: orders are accepted past the limit unless the company
    /// has switched to strict enforcement.
    /// </summary>
    public static async Task<(decimal Outstanding, string? Warning)> CheckCreditAsync(
        IApplicationDbContext db, ISender sender, Ledger ledger,
        decimal additionalExposure, decimal orderValue, CancellationToken ct)
    {
        // A missing or non-positive limit means no limit, so nothing is checked and outstanding is
        // reported as zero.
        if (ledger.CreditLimit is null || ledger.CreditLimit.Value <= 0)
            return (0m, null);

        // Outstanding is read through the same dashboard service the
        // customer sees, so the number checked here is the number shown.
        var dashboard = await sender.Send(new GetPartyDashboardQuery(), ct);
        // Only a debit balance counts as owed. A credit balance is treated as zero outstanding.
        var outstanding = dashboard.BalanceType == BranoRel.Domain.Enums.BalanceType.Debit
            ? dashboard.CurrentBalance
            : 0m;

        // Orders that add no exposure are never warned or blocked, even if the party is already
        // over the limit.
        if (additionalExposure <= 0)
            return (outstanding, null);

        var projected = outstanding + additionalExposure;
        // Reaching the limit exactly is allowed. Only going above it triggers a warning.
        if (projected <= ledger.CreditLimit.Value)
            return (outstanding, null);

        // This may insert the settings row, which saves changes on the shared context.
        var setting = await PartyOrderSettingsHelper.GetOrCreateAsync(db, ledger.CompanyId, ct);
        var warning =
            $"This order (₹{orderValue:N2} including GST) would take your outstanding balance " +
            $"to ₹{projected:N2}, above your approved credit limit of ₹{ledger.CreditLimit.Value:N2}.";

        if (setting.StrictCreditLimitEnforcement)
            throw new ValidationException(
                warning + " Please clear part of your balance or contact us before placing this order.");

        // The order is being accepted at this point, so the advisory wording changes from "would"
        // to "will".
        return (outstanding, warning.Replace("would take", "will take"));
    }

    // ─────────────────────────────────────────────────────────────────────
    // Reward points — redemption spends the customer's points, so the
    // amounts are re-derived server-side from the points ledger.
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// How many of the requested points may be spent on this order, and
    /// the discount they buy. Points must never drive the payable — what
    /// remains of the invoice after the offer — below zero, so the spend
    /// is trimmed to what the payable can absorb.
    /// </summary>
    public static (int PointsSpent, decimal Discount) TrimPoints(
        int pointsSpent, decimal discount, decimal remainingPayable)
    {
        // Non-positive points or discount spend nothing. This also keeps the later division from
        // dividing by zero.
        if (pointsSpent <= 0 || discount <= 0m) return (0, 0m);

        // Assumes a constant value per point. For example, 100 points for 50.00 gives 0.50 per
        // point.
        var perPoint = discount / pointsSpent;
        var affordable = remainingPayable <= 0m
            ? 0
            : (int)Math.Floor(remainingPayable / perPoint);
        var spendable = Math.Min(pointsSpent, Math.Max(affordable, 0));
        // When all requested points fit, the original discount is kept, only rounded, so no
        // per-point division error creeps in.
        if (spendable == pointsSpent) return (pointsSpent, Math.Round(discount, 2, MidpointRounding.AwayFromZero));

        return (spendable, Math.Round(spendable * perPoint, 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Points held against an order but not yet final. Read from the
    /// LEDGER, so the answer is right with no flag to keep in step.
    /// Rows are matched to the order's company and voucher.
    /// </summary>
    public static async Task<int> PointsHeldOselvaVansync(
        IApplicationDbContext db, Voucher order, CancellationToken ct)
    {
        var rows = await db.RewardPointTransactions.AsNoTracking()
            .Where(t => t.CompanyId == order.CompanyId
                     && t.SourceVoucherId == order.Id)
            .Select(t => new { t.Points, t.TransactionType })
            .ToListAsync(ct);

        // Redeemed rows are stored as negatives, so negating their sum gives the points held.
        var held = -rows
            .Where(m => m.TransactionType == RewardPointTransactionType.Redemption)
            .Sum(m => m.Points);

        // Positive non-redeem rows on the same voucher finalise or return held points and are
        // netted off.
        var final = rows
            .Where(m => m.TransactionType != RewardPointTransactionType.Redemption && m.Points > 0)
            .Sum(m => m.Points);

        // The result is clamped at zero so that over-settled rows never report negative held
        // points.
        return Math.Max(held - final, 0);
    }
}
