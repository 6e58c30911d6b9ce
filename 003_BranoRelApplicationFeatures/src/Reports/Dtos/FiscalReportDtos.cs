/*
 * Immutable records carrying two fiscal report results: a GST summary grouped by HSN code and rate
 * with its overall totals, and per-ledger movement across a date range, where each balance comes
 * with its own BalanceType.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

using BranoRel.Domain.Enums;

public record HsnSummaryLineDto(
    string HsnCode,
    decimal GstRatePercent,
    decimal Quantity,
    string UnitSymbol,
    decimal TaxableValue,
    decimal CgstAmount,
    decimal SgstAmount,
    decimal IgstAmount,
    decimal TotalTaxAmount);

/// <summary>
/// Totals are passed in alongside Lines rather than computed from them here.
/// </summary>
public record HsnSummaryDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<HsnSummaryLineDto> Lines,
    decimal TotalTaxableValue,
    decimal TotalTaxAmount);

public record LedgerMovementLineDto(
    Guid LedgerId,
    string LedgerName,
    string GroupName,
    decimal OpeningBalance,
    BalanceType OpeningBalanceType,
    decimal DebitMovement,
    decimal CreditMovement,
    decimal ClosingBalance,
    BalanceType ClosingBalanceType);

/// <summary>
/// FromDate and ToDate bound the movement shown on every line.
/// </summary>
public record LedgerMovementDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<LedgerMovementLineDto> Lines);
