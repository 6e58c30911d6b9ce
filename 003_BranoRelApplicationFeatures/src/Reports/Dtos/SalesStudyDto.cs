/*
 * Immutable records shaping a sales study over a date range, with ledger and account-group lines
 * holding per-month amounts, plus standalone period metrics.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// The records hold no logic, so list lengths are never checked against MonthLabels.
/// </summary>
public record SalesStudyDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<string> MonthLabels,
    IReadOnlyList<SalesStudyGroupLineDto> Groups,
    IReadOnlyList<SalesStudyLedgerLineDto> Ledgers,
    IReadOnlyList<decimal> MonthlyTotals,
    decimal GrandTotal);

public record SalesStudyLedgerLineDto(
    Guid LedgerId,
    string LedgerName,
    Guid AccountGroupId,
    string GroupName,
    IReadOnlyList<decimal> MonthlyAmounts,
    decimal Total);

public record SalesStudyGroupLineDto(
    Guid AccountGroupId,
    string GroupName,
    IReadOnlyList<decimal> MonthlyAmounts,
    decimal Total);

/// <summary>
/// No other record here refers to this one.
/// </summary>
public record PeriodMetricsDto(
    decimal Sales,
    decimal Purchase,
    decimal GrossProfit,
    decimal GrossProfitMarginPercent,
    decimal SalesUnits,
    decimal PurchaseUnits);
