/*
 * Immutable records carry rewards report data: a header with the loyalty settings in force,
 * customer lines and period totals, and per-voucher lines whose stored points can sit beside
 * optional recalculated values and a sync flag, which default to null or zero when left out.
 */
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>Per-voucher drilldown line for the rewards report: the voucher row plus its stored points.</summary>
public record RewardPointsVoucherLineDto(
    Guid? VoucherId,
    DateOnly EffectiveDate,
    string VoucherNumber,
    RewardPointTransactionType TransactionType,
    int Points,
    string? Narration,
    Features.Loyalty.Common.RewardPointsLineBreakdown Breakdown,
    string Column = "",
    int? CalculatedPoints = null,
    bool? InSync = null,
    int RecalculatedPoints = 0);

/// <summary>
/// Report header for a from-to date range, holding the enabled flag, the calculation basis with
/// both per-rupee rates, and separate earned, reversed, redeemed, adjusted and net point totals.
/// </summary>
public record RewardPointsReportDto(
    DateOnly FromDate,
    DateOnly ToDate,
    bool IsEnabled,
    PointCalculationBasis CalculationBasis,
    decimal PointsPerRupee,
    decimal PointsPerRupeeOfGrossProfit,
    string? EligibleStockGroupName,
    IReadOnlyList<RewardPointsCustomerLineDto> Customers,
    int TotalPointsEarnedInPeriod,
    int TotalPointsReversedInPeriod,
    int TotalPointsRedeemedInPeriod,
    int TotalPointsAdjustedInPeriod,
    int TotalNetPointsInPeriod);
