/*
 * Carries a fund movement statement for a date range, with application and source categories,
 * their totals and optional add-back detail.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Trailing members default to null or zero, so a caller can build one without add-back or funds
/// figures.
/// </summary>
public record ProfitFundMovementDto(
    DateOnly FromDate,
    DateOnly ToDate,
    decimal NetProfit,
    decimal TotalApplied,
    decimal TotalSourced,
    IReadOnlyList<ProfitFundMovementCategoryDto> Applications,
    IReadOnlyList<ProfitFundMovementCategoryDto> Sources,
    decimal UnreconciledAmount,
    bool StockFromLedger,
    IReadOnlyList<ProfitFundAddBackDto>? AddBacks = null,
    decimal TotalAddBacks = 0,
    decimal FundsFromOperations = 0,
    decimal TotalFundsAvailable = 0,
    decimal TotalFundsUsed = 0,
    decimal FundsDifference = 0
);
