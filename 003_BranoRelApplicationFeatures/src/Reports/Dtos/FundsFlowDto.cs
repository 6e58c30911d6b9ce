/*
 * Immutable records that carry funds-flow report results: a month-by-month working capital series
 * with period totals, a summary of sources and applications by group, and per-ledger debit and
 * credit lines.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

public record FundsFlowMonthDto(
    string MonthLabel,
    DateOnly MonthStart,
    decimal OpeningWorkingCapital,
    decimal ClosingWorkingCapital,
    decimal FundsFlow);

/// <summary>
/// Wraps the month rows together with the opening, closing and total figures for the whole period.
/// </summary>
public record FundsFlowDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<FundsFlowMonthDto> Months,
    decimal OpeningWorkingCapital,
    decimal ClosingWorkingCapital,
    decimal TotalFundsFlow);

public record FundsFlowSummaryLineDto(string GroupName, decimal Amount);

public record FundsFlowSummaryDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<FundsFlowSummaryLineDto> Sources,
    decimal TotalSources,
    IReadOnlyList<FundsFlowSummaryLineDto> Applications,
    decimal TotalApplications,
    decimal OpeningWorkingCapital,
    decimal ClosingWorkingCapital,
    decimal WorkingCapitalIncrease);

/// <summary>
/// Keeps debit and credit as two separate amounts per ledger instead of a single net balance.
/// </summary>
public record CashBankSummaryLineDto(
    Guid LedgerId,
    string LedgerName,
    string GroupName,
    decimal Debit,
    decimal Credit);
