using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// The company's stock-valuation method setting. <c>Setting</c> is null when none has been chosen yet;
/// <c>Effective</c> is the method the reports actually apply.
/// </summary>
public record StockCostingDto(
    StockCostingMethod? Setting,
    StockCostingMethod Effective,
    int ItemOverrides,
    IReadOnlyList<StockCostingMethodOptionDto> Options);
