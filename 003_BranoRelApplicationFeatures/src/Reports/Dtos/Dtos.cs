/*
 * Defines two immutable report records with value equality: one summarises a customer's reward
 * points over a date range with voucher lines and balances, the other is one loan voucher row
 * carrying a running balance.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// The last five counts are optional and default to zero when a caller omits them.
/// </summary>
public record RewardPointsCustomerVouchersDto(
    DateOnly FromDate,
    DateOnly ToDate,
    Guid LedgerId,
    string CustomerName,
    PointCalculationBasis CalculationBasis,
    decimal PointsPerRupee,
    decimal PointsPerRupeeOfGrossProfit,
    string? EligibleStockGroupName,
    IReadOnlyList<RewardPointsVoucherLineDto> Lines,
    int TotalPointsInPeriod,
    int OpeningBalance,
    int CurrentBalance,
    int EarnedPoints = 0,
    int ReversedPoints = 0,
    int RedeemedPoints = 0,
    int AdjustedPoints = 0,
    int OutOfSyncCount = 0);

/// <summary>
/// RunningBalance is paired with RunningBalanceType, which gives the side of the balance.
/// </summary>
public record LoanTransactionDto(
    Guid VoucherId,
    DateOnly VoucherDate,
    string VoucherNumber,
    string VoucherTypeName,
    VoucherCategory Category,
    string? Particulars,
    string? Narration,
    decimal DebitAmount,
    decimal CreditAmount,
    decimal RunningBalance,
    BalanceType RunningBalanceType);
