namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Stock Group Movement - group-level inward + outward valuation.
/// Tally Inventory Reports > Item Movement (groupwise). Hierarchical (child
/// groups nest under parents).
/// </summary>
public record StockGroupMovementDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<StockGroupMovementLineDto> Lines,
    decimal TotalInwardQty,
    decimal TotalInwardEffRate,
    decimal TotalInwardValue,
    decimal TotalOutwardQty,
    decimal TotalOutwardEffRate,
    decimal TotalOutwardValue);

/// <summary>
/// Per-group inward + outward valuation row. Hierarchical - SubGroups nest child
/// groups as children; Items is the leaf-level item list for the group.
/// </summary>
public record StockGroupMovementLineDto(
    Guid? StockGroupId,
    string StockGroupName,
    Guid? ParentGroupId,
    string UnitSymbol,
    int ItemCount,
    decimal InwardQty,
    decimal InwardEffRate,
    decimal InwardValue,
    decimal OutwardQty,
    decimal OutwardEffRate,
    decimal OutwardValue,
    IReadOnlyList<StockGroupMovementLineDto>? SubGroups = null,
    IReadOnlyList<StockGroupMovementItemLineDto>? Items = null);
