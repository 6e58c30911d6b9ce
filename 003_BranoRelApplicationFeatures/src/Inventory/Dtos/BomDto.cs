/*
 * Immutable records that carry a bill of materials and its component lines, with display names and
 * unit symbols beside each id.
 */
namespace BranoRel.Application.Features.Inventory.Dtos;

public record BomComponentDto(
    Guid Id,
    Guid ComponentStockItemId,
    string ComponentStockItemName,
    string UnitSymbol,
    decimal Quantity,
    string? Notes);

/// <summary>
/// Components lists the component lines for making OutputQuantity of the stock item.
/// </summary>
public record BomDto(
    Guid Id,
    Guid StockItemId,
    string StockItemName,
    string Name,
    decimal OutputQuantity,
    string UnitSymbol,
    bool IsDefault,
    IReadOnlyCollection<BomComponentDto> Components);
