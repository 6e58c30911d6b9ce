/*
 * Defines immutable records for a party's twelve-month performance figures with monthly trend
 * rows, and for a ledger statement over a date range whose lines each carry a side, an amount and
 * a running balance.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.PartyPortal.Dtos;

public record PartyPerformanceDto(
    decimal TotalTurnoverLast12Months,
    int TotalInvoicesLast12Months,
    decimal TotalPaymentsLast12Months,
    int AveragePaymentDays,
    int OnTimePaymentScorePercent,
    IReadOnlyList<MonthlyTurnoverDto> MonthlyTrends);

/// <summary>
/// Each trend row holds a key and a label string with that month's amount and transaction count.
/// </summary>
public record MonthlyTurnoverDto(string MonthKey, string MonthLabel, decimal Amount, int TransactionCount);

/// <summary>
/// Opening and closing balances each travel with a BalanceType, as running balances do on each
/// line.
/// </summary>
public record PartyStatementDto(
    Guid LedgerId,
    string LedgerName,
    DateOnly FromDate,
    DateOnly ToDate,
    decimal OpeningBalance,
    BalanceType OpeningBalanceType,
    decimal TotalDebits,
    decimal TotalCredits,
    decimal ClosingBalance,
    BalanceType ClosingBalanceType,
    IReadOnlyList<PartyStatementLineDto> Lines);

public record PartyStatementLineDto(
    Guid VoucherId,
    DateOnly VoucherDate,
    string VoucherNumber,
    string VoucherTypeName,
    string? Narration,
    BalanceType Side,
    decimal Amount,
    decimal RunningBalance,
    BalanceType RunningBalanceType);
