using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// One ledger on the Movement-in-Funds report.
/// </summary>
public record ProfitFundMovementLedgerDto(
    Guid LedgerId,
    string LedgerName,
    string GroupName,
    decimal OpeningBalance,
    decimal ClosingBalance,
    decimal Movement,
    decimal Effect);

/// <summary>
/// One cash-flow category line with the ledgers that feed it.
/// </summary>
public record ProfitFundMovementCategoryDto(
    string Key,
    string Label,
    string Side,
    decimal OpeningBalance,
    decimal ClosingBalance,
    decimal Movement,
    decimal Effect,
    decimal Amount,
    string Direction,
    IReadOnlyList<ProfitFundMovementLedgerDto> Ledgers,
    decimal AddBack = 0m);

/// <summary>
/// An add-back amount together with the ledger it credits.
/// </summary>
public record ProfitFundAddBackDto(
    Guid LedgerId,
    string LedgerName,
    decimal Amount,
    string CreditedTo);
