/*
 * Describes group movement for a date range: each line gives a group's opening and closing
 * balances, each with its balance type, and its debit and credit movement.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

using BranoRel.Domain.Enums;

/// <summary>Summary analyzer row per account group.</summary>
public record GroupMovementLineDto(
    Guid AccountGroupId,
    string GroupName,
    GroupNature Nature,
    decimal OpeningBalance,
    BalanceType OpeningBalanceType,
    decimal DebitMovement,
    decimal CreditMovement,
    decimal ClosingBalance,
    BalanceType ClosingBalanceType,
    int LedgerCount = 0,                // How many ledgers under this group
    string? ParentGroupName = null);

/// <summary>
/// Pairs the group lines with their date range.
/// </summary>
public record GroupMovementDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<GroupMovementLineDto> Lines);
