/*
 * Declares positional request records for reward-points settings, price-list rates, gross-profit
 * tier bands and redemption slabs; each constructor parameter becomes a public init-only property
 * of the same name.
 */
namespace BranoRel.Api.Controllers;

public record UpdateRewardPointsSettingsRequest(
    decimal PointsPerRupee,
    decimal RedemptionRupeesPerPoint,
    int MinRedeemablePoints,
    bool IsEnabled,
    BranoRel.Domain.Enums.PointCalculationBasis CalculationBasis,
    decimal PointsPerRupeeOfGrossProfit,
    Guid? EligibleStockGroupId,
    Guid? EligibleAccountGroupId);

public record UpsertRewardPointsPriceListRateRequest(decimal PointsPerRupee);

/// <summary>
/// Id is nullable, so a band request can be sent without an identifier.
/// </summary>
public record UpsertRewardPointsGpTierBandRequest(Guid? Id, Guid StockItemGroupId, decimal MinGpPercent, decimal PointsPerThousandRupees);

public record UpsertRewardPointsInvoiceGpTierBandRequest(Guid? Id, decimal MinGpPercent, decimal PointsPerThousandRupees);

public record UpsertRewardPointsRedemptionSlabRequest(Guid? Id, int MinPoints, decimal RupeesPerPoint);
