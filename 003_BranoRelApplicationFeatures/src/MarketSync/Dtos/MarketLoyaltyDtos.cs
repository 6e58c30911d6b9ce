/*
 * Immutable positional records carry loyalty point data: per-customer totals, single point
 * transactions, and a feed pairing both lists.
 */
namespace BranoRel.Application.Features.MarketSync.Dtos;

/// <summary>
/// Point counts are long integers, while the earn rate and minimum redeem threshold are decimal.
/// </summary>
public record MarketLoyaltyPointsSummaryDto(
    Guid CustomerLedgerId,
    string CustomerName,
    string? Phone,
    string? Email,
    long TotalPointsEarned,
    long TotalPointsRedeemed,
    long BalancePoints,
    decimal EarnRatePerRupee,
    decimal MinRedeemPoints,
    DateTime? LastEarnedAt,
    DateTime? LastRedeemedAt);

/// <summary>
/// Nullable voucher fields let a transaction exist without a voucher.
/// </summary>
public record MarketLoyaltyTransactionDto(
    Guid Id,
    Guid CustomerLedgerId,
    string CustomerName,
    Guid? VoucherId,
    string? VoucherNumber,
    string TransactionType,
    long Points,
    decimal InvoiceAmount,
    DateTime CreatedAtUtc,
    string? Remarks);

public record MarketLoyaltyFeedDto(
    List<MarketLoyaltyPointsSummaryDto> Balances,
    List<MarketLoyaltyTransactionDto> RecentTransactions);
