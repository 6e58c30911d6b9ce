using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.AddOns;
using MediatR;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Dtos;

/// <summary>One row of the conversion-matrix grid — the item plus its stored conversion.</summary>
public record ItemConversionMatrixItemDto(
    Guid StockItemId,
    string ItemName,
    Guid? ItemGroupId,
    string? GroupName,
    AddOnItemType ItemType,
    bool IsFavourite,
    decimal PcsInBox,
    string? PackingType,
    decimal BundleWeight,
    string? Uom,
    decimal PcsInKg,
    decimal PcsInBundle,
    decimal ExpectedBoxes,
    decimal MinOrderLevel,
    decimal StandardCostRate,
    int DisplayOrder);

/// <summary>The editable fields of one conversion row.</summary>
public record SaveItemConversionMatrixInput(
    Guid StockItemId,
    bool IsFavourite,
    AddOnItemType ItemType,
    decimal PcsInBox,
    string? PackingType,
    decimal BundleWeight,
    string? Uom,
    decimal PcsInKg,
    decimal MinOrderLevel,
    decimal StandardCostRate,
    int DisplayOrder);

/// <summary>
/// Toggles the favourite flag on an item's conversion-matrix row.
/// </summary>
public record ToggleItemFavouriteCommand(
    Guid CompanyId,
    Guid StockItemId,
    bool? IsFavourite = null) : IRequest<bool>, ICompanyScopedRequest;
