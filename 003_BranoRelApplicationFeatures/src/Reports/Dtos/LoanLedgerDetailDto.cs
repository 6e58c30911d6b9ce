using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Per-ledger closing balance row within the Loan Details report.
/// Each ledger carries its actual AccountGroup name and its list of transactions.
/// </summary>
public record LoanLedgerDetailDto(
    Guid LedgerId,
    string LedgerName,
    Guid AccountGroupId,              // actual AccountGroup of the ledger
    string AccountGroupName,
    decimal OpeningAmount,
    BalanceType OpeningBalanceType,
    decimal TotalDebit,
    decimal TotalCredit,
    decimal ClosingAmount,
    BalanceType ClosingBalanceType,
    int TransactionCount,
    IReadOnlyList<LoanTransactionDto> Transactions);
