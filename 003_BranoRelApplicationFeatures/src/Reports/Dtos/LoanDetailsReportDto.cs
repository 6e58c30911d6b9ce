using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Closing balance view for loan category accounts within the configured scope account group.
/// Each ledger includes its actual account group name and individual transactions.
/// </summary>
public record LoanDetailsReportDto(
    DateOnly FromDate,
    DateOnly ToDate,
    string ConfiguredScopeGroupName,      // the loan parent AccountGroup name
    Guid? ConfiguredAccountGroupId,       // AccountGroupId of the scope group, null if not found
    decimal TotalOpeningBalance,
    BalanceType TotalOpeningBalanceType,
    decimal TotalDebit,
    decimal TotalCredit,
    decimal TotalClosingBalance,
    BalanceType TotalClosingBalanceType,
    int TotalLoanAccounts,
    IReadOnlyList<LoanLedgerDetailDto> Ledgers);
