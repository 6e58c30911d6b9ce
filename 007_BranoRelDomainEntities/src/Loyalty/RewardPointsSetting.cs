using BranoRel.Domain.Common;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Loyalty;

/// <summary>
/// The store-level rules for the reward-points programme — one row per company. A credited
/// sale earns <see cref="PointsPerRupee"/> points per rupee of sales value; those points map
/// back to money at <see cref="RedemptionRupeesPerPoint"/> when redeemed at the till.
/// </summary>
public class RewardPointsSetting : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    /// <summary>
    /// At the default rate of 0.01, a ₹2,500 sale earns 25 points.
    /// </summary>
    public decimal PointsPerRupee { get; private set; } = 0.01m;
    /// <summary>
    /// At the default 0.50, redeeming 100 points takes ₹50 off the bill.
    /// </summary>
    public decimal RedemptionRupeesPerPoint { get; private set; } = 0.50m;
    public int MinRedeemablePoints { get; private set; } = 100;
    public bool IsEnabled { get; private set; }

    /// <summary>
    /// How a sale's points are computed. Defaults to sale value.
    /// </summary>
    public PointCalculationBasis CalculationBasis { get; private set; }
        = PointCalculationBasis.SaleValue;

    /// <summary>
    /// Points earned per rupee of the sale's gross profit. Only applies when
    /// <see cref="CalculationBasis"/> is <see cref="PointCalculationBasis.GrossProfit"/>.
    /// </summary>
    public decimal PointsPerRupeeOfGrossProfit { get; private set; } = 0.02m;

    /// <summary>
    /// An optional stock group (taken down its whole subtree). A line earns points only while
    /// its item sits inside this group; leaving both this and
    /// <see cref="EligibleAccountGroupId"/> unset means every item qualifies.
    /// </summary>
    public Guid? EligibleStockGroupId { get; private set; }

    /// <summary>
    /// An optional account group (taken down its whole subtree). A sale earns points only
    /// while its customer sits inside this group; leaving both this and
    /// <see cref="EligibleStockGroupId"/> unset means every customer qualifies.
    /// </summary>
    public Guid? EligibleAccountGroupId { get; private set; }

    private RewardPointsSetting() { }

    public RewardPointsSetting(Guid companyId)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
    }

    /// <summary>
    /// Negative rates and minimums are floored to zero rather than rejected, so a zero here can
    /// mean a negative value was passed. The enabled flag, basis and both group filters are taken
    /// exactly as given, with no checks on them.
    /// </summary>
    public void Update(
        decimal pointsPerRupee,
        decimal redemptionRupeesPerPoint,
        int minRedeemablePoints,
        bool isEnabled,
        PointCalculationBasis calculationBasis = PointCalculationBasis.SaleValue,
        decimal pointsPerRupeeOfGrossProfit = 0.02m,
        Guid? eligibleStockGroupId = null,
        Guid? eligibleAccountGroupId = null)
    {
        // A zero rate earns no points at all, so it quietly switches earning off even while
        // IsEnabled stays true.
        PointsPerRupee = pointsPerRupee < 0m ? 0m : pointsPerRupee;
        RedemptionRupeesPerPoint = redemptionRupeesPerPoint < 0m ? 0m : redemptionRupeesPerPoint;
        MinRedeemablePoints = minRedeemablePoints < 0 ? 0 : minRedeemablePoints;
        IsEnabled = isEnabled;
        CalculationBasis = calculationBasis;
        PointsPerRupeeOfGrossProfit = pointsPerRupeeOfGrossProfit < 0m ? 0m : pointsPerRupeeOfGrossProfit;
        // Passing null clears a filter. Every call replaces both group filters, so a caller that
        // omits them wipes any filters already saved.
        EligibleStockGroupId = eligibleStockGroupId;
        EligibleAccountGroupId = eligibleAccountGroupId;
    }
}
