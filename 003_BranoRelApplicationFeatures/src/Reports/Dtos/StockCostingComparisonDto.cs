using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// One valuation method's closing stock value. <c>Difference</c> is the signed change versus the book
/// value.
/// </summary>
public record StockCostingComparisonRowDto(
    StockCostingMethod Method,
    string Name,
    decimal ClosingValue,
    decimal Difference);

/// <summary>
/// Each valuation method's closing stock value, what the book actually holds, and the difference.
/// </summary>
public record StockCostingComparisonDto(
    DateOnly? AsOfDate,
    decimal CurrentValue,
    IReadOnlyList<StockCostingComparisonRowDto> Methods);
