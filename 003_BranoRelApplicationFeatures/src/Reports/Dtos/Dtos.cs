using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// One voucher line of a customer's point activity. ResultantBalance is an int point balance after
/// this line, separate from the decimal money fields; VoucherId is nullable, so a line can exist
/// without a voucher.
/// </summary>
public record RewardPointsVoucherLineDto(
    Guid TransactionId,
    Guid? VoucherId,
    DateOnly Date,
    string VoucherNumber,
    string VoucherTypeName,
    PointTransactionType TransactionType,
    PointCalculationBasis CalculationBasis,
    string StockItemName,
    string StockGroupName,
    decimal InvoiceValue,
    decimal GrossProfitAmount,
    decimal SellingPrice,
    decimal Rate,
    decimal Qty,
    decimal RelevantValue,
    int Points,
    int ResultantBalance);

/// <summary>
/// Per-kind totals and OutOfSyncCount default to zero, so callers can omit them.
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
/// RunningBalance is paired with RunningBalanceType, which gives its side.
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
