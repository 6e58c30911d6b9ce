/*
 * Immutable positional records carry a company's reward-point settings, its per-price-list earning
 * rates and its gross-profit tier bands; as records, they compare by value and support
 * with-expressions for modified copies.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Loyalty.Dtos;

public record RewardPointsSettingDto(
    Guid CompanyId,
    decimal PointsPerRupee,
    decimal RedemptionRupeesPerPoint,
    int MinRedeemablePoints,
    bool IsEnabled,
    PointCalculationBasis CalculationBasis,
    decimal PointsPerRupeeOfGrossProfit,
    Guid? EligibleStockGroupId,
    Guid? EligibleAccountGroupId);

public record RewardPointsPriceListRateDto(
    Guid Id,
    Guid PriceListId,
    string PriceListName,
    decimal PointsPerRupee);

public record RewardPointsGpTierBandDto(
    Guid Id,
    Guid StockItemGroupId,
    string StockItemGroupName,
    decimal MinGpPercent,
    decimal PointsPerThousandRupees);

/// <summary>
/// Same band fields as the stock-group tier, but with no group reference, so a band is not tied to
/// any stock item group.
/// </summary>
public record RewardPointsInvoiceGpTierBandDto(
    Guid Id,
    decimal MinGpPercent,
    decimal PointsPerThousandRupees);
