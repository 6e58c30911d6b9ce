/*
 * One ledger row pairing its closing balance with its expected and actual balance types.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

public record NegativeLedgerLineDto(
    Guid LedgerId, string LedgerName, string GroupName,
    GroupNature Nature, BalanceType ExpectedBalanceType,
    BalanceType ActualBalanceType, decimal ClosingBalance);
