/*
 * Declares two positional records that carry report figures: a summary of stock movement
 * quantities, values and item counts, and a per-party breakdown of movement.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// TurnoverRatio, StockDays and both last-movement dates are nullable, so consumers must handle
/// them being absent.
/// </summary>
public record MovementAnalysisSummaryDto(
    int ItemCount,
    decimal OpeningQty,
    decimal OpeningValue,
    decimal InwardQty,
    decimal InwardValue,
    decimal OutwardQty,
    decimal OutwardValue,
    decimal ClosingQty,
    decimal ClosingValue,
    decimal CostOfOutward,
    decimal GrossProfit,
    decimal GrossProfitPercent,
    decimal? TurnoverRatio,
    decimal? StockDays,
    DateOnly? LastInwardDate,
    DateOnly? LastOutwardDate,
    int FastItems,
    int MediumItems,
    int SlowItems,
    int NonMovingItems);

/// <summary>
/// PartyLedgerId is nullable, so a row may have no ledger id and then be identified only by
/// PartyName.
/// </summary>
public record MovementByPartyDto(
    Guid? PartyLedgerId,
    string PartyName,
    bool IsInternal,
    int VoucherCount,
    decimal Quantity,
    decimal BasicRate,
    decimal EffectiveRate,
    decimal Value,
    decimal SharePercent);
