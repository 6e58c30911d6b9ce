/*
 * Holds an account movement analysis for a date range: a summary plus breakdowns by month, voucher
 * type, ledger, counter ledger and item.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Either scope id may be null.
/// </summary>
public record AccountMovementAnalysisDto(
    DateOnly FromDate,
    DateOnly ToDate,
    Guid? AccountGroupId,
    Guid? LedgerId,
    string? ScopeName,                 // Ledger or group name
    string? GroupName,
    AccountMovementSummaryDto Summary,
    IReadOnlyList<AccountMovementMonthDto> ByMonth,
    IReadOnlyList<AccountMovementVoucherTypeDto> ByVoucherType,
    IReadOnlyList<AccountMovementLedgerDto> Ledgers,
    IReadOnlyList<AccountCounterLedgerDto> CounterLedgers,
    IReadOnlyList<AccountItemMovementDto> Items);
