/*
 * Defines four company-scoped reward-point settings: points by gross-profit band for a stock item
 * group, points by gross-profit band for a whole invoice, points per rupee for a price list, and
 * rupee value per point by redemption slab. The types only store numbers; none of them picks a
 * band or computes points, so that arithmetic belongs to whatever reads them. Each constructor and
 * Update applies the same input rules: negative amounts become zero and GP percents are clamped
 * into 0 to 100.
 */
using BranoRel.Domain.Common;
using BranoRel.Domain.Entities.Inventory;

namespace BranoRel.Domain.Entities.Loyalty;

/// <summary>
/// GP tier band for a stock item group: points awarded per ₹1,000 line amount at or above the minimum GP percent.
/// </summary>
public class RewardPointsGpTierBand : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public Guid StockItemGroupId { get; private set; }
    /// <summary>
    /// The constructor sets only StockItemGroupId, not this navigation.
    /// </summary>
    public StockItemGroup StockItemGroup { get; private set; } = null!;
    public decimal MinGpPercent { get; private set; }
    public decimal PointsPerThousandRupees { get; private set; }

    private RewardPointsGpTierBand() { }

    public RewardPointsGpTierBand(Guid companyId, Guid stockItemGroupId, decimal minGpPercent, decimal pointsPerThousandRupees)
    {
        CompanyId = Shared.Guards.Guard.AgainstEmpty(companyId, nameof(companyId));
        StockItemGroupId = Shared.Guards.Guard.AgainstEmpty(stockItemGroupId, nameof(stockItemGroupId));
        MinGpPercent = Clamp(minGpPercent);
        PointsPerThousandRupees = pointsPerThousandRupees < 0 ? 0 : pointsPerThousandRupees;
    }

    /// <summary>
    /// Company and group are fixed after construction; only the two numbers change.
    /// </summary>
    public void Update(decimal minGpPercent, decimal pointsPerThousandRupees)
    {
        MinGpPercent = Clamp(minGpPercent);
        PointsPerThousandRupees = pointsPerThousandRupees < 0 ? 0 : pointsPerThousandRupees;
    }

    /// <summary>
    /// Examples: -5 becomes 0, 120 becomes 100, and 37.5 stays. The invoice band has its own copy,
    /// so a change to the range must be made in both.
    /// </summary>
    private static decimal Clamp(decimal gpPercent) =>
        gpPercent < 0 ? 0 : gpPercent > 100 ? 100 : gpPercent;
}

/// <summary>
/// GP tier band applied to the invoice as a whole: points awarded per ₹1,000 at or above the minimum GP percent.
/// </summary>
public class RewardPointsInvoiceGpTierBand : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    /// <summary>
    /// Carries no group key, so these bands apply to an invoice as a whole rather than to one stock
    /// item group.
    /// </summary>
    public decimal MinGpPercent { get; private set; }
    public decimal PointsPerThousandRupees { get; private set; }

    private RewardPointsInvoiceGpTierBand() { }

    public RewardPointsInvoiceGpTierBand(Guid companyId, decimal minGpPercent, decimal pointsPerThousandRupees)
    {
        CompanyId = Shared.Guards.Guard.AgainstEmpty(companyId, nameof(companyId));
        MinGpPercent = Clamp(minGpPercent);
        PointsPerThousandRupees = pointsPerThousandRupees < 0 ? 0 : pointsPerThousandRupees;
    }

    public void Update(decimal minGpPercent, decimal pointsPerThousandRupees)
    {
        MinGpPercent = Clamp(minGpPercent);
        PointsPerThousandRupees = pointsPerThousandRupees < 0 ? 0 : pointsPerThousandRupees;
    }

    private static decimal Clamp(decimal gpPercent) =>
        gpPercent < 0 ? 0 : gpPercent > 100 ? 100 : gpPercent;
}

/// <summary>Points per rupee for a price list.</summary>
public class RewardPointsPriceListRate : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public Guid PriceListId { get; private set; }
    /// <summary>
    /// Like StockItemGroup above, this navigation is not set by the constructor.
    /// </summary>
    public PriceList PriceList { get; private set; } = null!;
    /// <summary>
    /// A rate per single rupee, unlike the per-thousand rates of the GP bands; negative input is
    /// stored as 0.
    /// </summary>
    public decimal PointsPerRupee { get; private set; }

    private RewardPointsPriceListRate() { }

    public RewardPointsPriceListRate(Guid companyId, Guid priceListId, decimal pointsPerRupee)
    {
        CompanyId = Shared.Guards.Guard.AgainstEmpty(companyId, nameof(companyId));
        PriceListId = Shared.Guards.Guard.AgainstEmpty(priceListId, nameof(priceListId));
        PointsPerRupee = pointsPerRupee < 0 ? 0 : pointsPerRupee;
    }

    public void Update(decimal pointsPerRupee)
    {
        PointsPerRupee = pointsPerRupee < 0 ? 0 : pointsPerRupee;
    }
}

/// <summary>Redemption slab: rupee value per point from a minimum points level.</summary>
public class RewardPointsRedemptionSlab : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    /// <summary>
    /// Whole-point threshold; negative input becomes 0, the lowest value it can hold.
    /// </summary>
    public int MinPoints { get; private set; }
    /// <summary>
    /// Rupee value of one point in this slab: at 0.25, 400 points are worth 100 rupees.
    /// </summary>
    public decimal RupeesPerPoint { get; private set; }

    private RewardPointsRedemptionSlab() { }

    public RewardPointsRedemptionSlab(Guid companyId, int minPoints, decimal rupeesPerPoint)
    {
        CompanyId = Shared.Guards.Guard.AgainstEmpty(companyId, nameof(companyId));
        MinPoints = minPoints < 0 ? 0 : minPoints;
        RupeesPerPoint = rupeesPerPoint < 0 ? 0 : rupeesPerPoint;
    }

    public void Update(int minPoints, decimal rupeesPerPoint)
    {
        MinPoints = minPoints < 0 ? 0 : minPoints;
        RupeesPerPoint = rupeesPerPoint < 0 ? 0 : rupeesPerPoint;
    }
}
