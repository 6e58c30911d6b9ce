/*
 * One report row per ledger, giving its outstanding balance, optional group, last transaction date
 * and the days elapsed since that date.
 */
using System;

namespace BranoRel.Application.Features.Reports.Dtos;

public record BadDebtorLineDto(
    Guid LedgerId,
    string LedgerName,
    string? GroupName,
    decimal OutstandingBalance,
    DateOnly? LastTransactionDate,
    int? DaysSinceLastTransaction
);
