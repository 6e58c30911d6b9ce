/*
 * Records how an order's checkout was priced for a company: the sales order voucher, an optional
 * ledger, whether it came through the portal or the office, and any offer and points discounts.
 * The constructor and Reprice clean their inputs the same way, so a repriced checkout follows the
 * same rules as a new one.
 */
using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Accounting;

public class OrderCheckout : BaseAuditableEntity, ICompanyScoped
{
    public const string SourcePortal = "Portal";

    public const string SourceOffice = "Office";

    public Guid CompanyId { get; private set; }

    public Guid SalesOrderVoucherId { get; private set; }

    public Guid? LedgerId { get; private set; }

    public string Source { get; private set; } = SourcePortal;

    public string? OfferTitle { get; private set; }

    public decimal OfferDiscount { get; private set; }

    public decimal PointsDiscount { get; private set; }

    private OrderCheckout()
    {
    }

    public OrderCheckout(Guid companyId, Guid salesOrderVoucherId, Guid? ledgerId, string source,
        string? offerTitle = null, decimal offerDiscount = 0, decimal pointsDiscount = 0)
    {
        if (companyId == Guid.Empty)
            throw new ArgumentException("Company is required.", nameof(companyId));
        if (salesOrderVoucherId == Guid.Empty)
            throw new ArgumentException("Order is required.", nameof(salesOrderVoucherId));

        CompanyId = companyId;
        SalesOrderVoucherId = salesOrderVoucherId;
        LedgerId = ledgerId;
        // Any source other than exactly "Office" (case-sensitive, and including null) is stored as
        // "Portal", so Source only ever holds one of the two constants.
        Source = source == SourceOffice ? SourceOffice : SourcePortal;

        OfferTitle = string.IsNullOrWhiteSpace(offerTitle) ? null : offerTitle.Trim();
        // Each discount is rounded to two places, half away from zero, and then floored at zero:
        // 12.345 becomes 12.35, and -3.456 becomes -3.46 and then 0.
        OfferDiscount = Math.Max(0m, Math.Round(offerDiscount, 2, MidpointRounding.AwayFromZero));
        PointsDiscount = Math.Max(0m, Math.Round(pointsDiscount, 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Replaces all three pricing fields together, so a blank title clears any earlier offer title.
    /// Company, order, ledger and source are not touched.
    /// </summary>
    public void Reprice(string? offerTitle, decimal offerDiscount, decimal pointsDiscount)
    {
        OfferTitle = string.IsNullOrWhiteSpace(offerTitle) ? null : offerTitle.Trim();
        OfferDiscount = Math.Max(0m, Math.Round(offerDiscount, 2, MidpointRounding.AwayFromZero));
        PointsDiscount = Math.Max(0m, Math.Round(pointsDiscount, 2, MidpointRounding.AwayFromZero));
    }
}
