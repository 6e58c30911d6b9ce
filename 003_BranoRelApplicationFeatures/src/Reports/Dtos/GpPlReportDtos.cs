/*
 * Immutable records carry a gross-profit P&L report: rows with optional nested sub-rows, each
 * holding monthly amounts and a total, plus a cross-verification summary.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Children defaults to null, so a row without sub-rows may carry null rather than an empty list.
/// </summary>
public record GpPlRowDto(
    string RowKey,
    string RowName,
    string Section,
    string CalculationLogic,
    bool IsCalculated,
    bool IsSubtotalOrTotal,
    int ConfiguredGroupCount,
    int ConfiguredLedgerCount,
    IReadOnlyDictionary<string, decimal> MonthlyValues,
    decimal TotalValue,
    IReadOnlyList<GpPlSubRowDto>? Children = null);

public record GpPlSubRowDto(
    string Key,
    string Name,
    int Level,
    string Kind,
    Guid? RefId,
    IReadOnlyDictionary<string, decimal> MonthlyValues,
    decimal TotalValue);

/// <summary>
/// Gross and net profit each appear from both reports alongside a variance field.
/// </summary>
public record GpPlCrossVerificationDto(
    decimal GpPlGrossProfit,
    decimal StandardPlGrossProfit,
    decimal GrossProfitVariance,
    decimal GpPlNetProfit,
    decimal StandardPlNetProfit,
    decimal NetProfitVariance,
    IReadOnlyList<GpPlVerificationItemDto> Items,
    IReadOnlyList<GpPlUnmappedLedgerDto> UnmappedLedgers);
