/*
 * Carries a trial balance for a date range as per-ledger lines plus debit and credit totals.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Each line holds Debit and Credit beside separate opening and transaction amounts.
/// </summary>
public record TrialBalanceLineDto(
    Guid LedgerId,
    string LedgerName,
    Guid GroupId,
    string GroupName,
    decimal Debit,
    decimal Credit,
    decimal OpeningDebit,
    decimal OpeningCredit,
    decimal TransactionDebit,
    decimal TransactionCredit
);

public record TrialBalanceDto(
    DateOnly FromDate,
    DateOnly AsOfDate,
    IReadOnlyList<TrialBalanceLineDto> Lines,
    decimal TotalDebit,
    decimal TotalCredit
);
