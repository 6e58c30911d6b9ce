using System;
using System.Collections.Generic;
using System.Linq;

namespace BranoRel.Application.Features.OrderPayments;

/// <summary>The financial breakdown of an order.</summary>
public record OrderValue(decimal Subtotal, decimal Gst, decimal OfferDiscount, decimal PointsDiscount, decimal Total);

/// <summary>
/// Pure order-value math — no I/O, no EF, so it is unit-testable, and shared by:
/// the party portal (the owing summary and the online-payment order), the gateway return verification
/// (which must recompute the amount the manufacturer is being paid), and the back-office payment screen.
///
/// One formula everywhere, so the amount a dealer is shown, the amount charged, and the amount verified on
/// return can never disagree.
/// </summary>
public static class OrderValueMath
{
    /// <summary>The same rupee tolerance the reconciliation uses — sub-paisa rounding is not a genuine mismatch.</summary>
    public const decimal Tolerance = 0.005m;

    /// <summary>
    /// Two-decimal rounding with midpoints away from zero, so 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35, unlike the default banker's rounding, which would give 2.34.
    /// </summary>
    public static decimal Round2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Rebuilds the order totals from its lines — the invoice posting's own arithmetic
    /// (InvoiceDto: taxable = rate × billedQty; GST = taxable × gstPercent / 100; total = taxable + GST),
    /// minus the offer discount and the points redemption; both discounts are applied after GST, as a straight
    /// reduction of the amount owed.
    /// </summary>
    public static OrderValue Compute(IEnumerable<(decimal LineTax, decimal? LineGstPercent)> lines,
        decimal offerDiscount, decimal pointsDiscount)
    {
        decimal subtotal = 0, gst = 0;
        foreach (var (lineTax, gstPct) in lines)
        {
            // Each line's tax is rounded before it is summed — the posting's arithmetic — so the re-derived
            // total cannot drift by a paisa against the Total the order was sold at.
            var lineSubtotal = Round2(lineTax);
            subtotal += lineSubtotal;
            // A null, zero or negative GST percent adds no tax to the line. Tax is rounded per
            // line, so lines of 10.005 GST each sum to 20.02, not 20.01.
            if (gstPct.HasValue && gstPct > 0) gst += Round2(lineSubtotal * gstPct.Value / 100m);
        }

        subtotal = Round2(subtotal);
        gst = Round2(gst);
        // Negative discounts are clamped to zero, so a bad input can never raise the total.
        decimal offer = Math.Max(0m, Round2(offerDiscount));
        decimal points = Math.Max(0m, Round2(pointsDiscount));
        // Discounts larger than subtotal plus GST floor the total at zero rather than going
        // negative. For example 100 + 18 - 50 - 80 gives 0.
        decimal total = Math.Max(0m, Round2(subtotal + gst - offer - points));

        return new OrderValue(subtotal, gst, offer, points, total);
    }

    /// <summary>
    /// Overpayment reads as nothing due, never a negative balance or credit.
    /// </summary>
    public static decimal BalanceDue(decimal orderValue, decimal paid) => Math.Max(0m, Round2(orderValue - paid));

    /// <summary>
    /// "Nothing paid" is "Unpaid" by definition, WITHIN THE TOLERANCE: a ₹0.003 shortfall is rounding
    /// residue, not an unpaid order, and the reconciliation must not contradict the dealer's own summary over it.
    /// </summary>
    public static string PaymentStatus(decimal orderValue, decimal paid)
    {
        if (paid <= Tolerance) return "Unpaid";
        // Within a half-paisa of the order value counts as Paid, so 117.996 paid against 118.00 is
        // Paid.
        return paid + Tolerance >= orderValue ? "Paid" : "PartPaid";
    }
}
