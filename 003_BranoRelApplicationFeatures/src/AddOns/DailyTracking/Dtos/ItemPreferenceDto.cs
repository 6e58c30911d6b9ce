using BranoRel.Domain.Entities.AddOns;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Dtos;

/// <summary>
/// Returned for an existing AddOnItemPreference record.
/// </summary>
public record ItemPreferenceDto(
    Guid          StockItemId,
    string?       StockItemName,
    string?       StockGroupName,
    bool          IsFavourite,
    AddOnItemType ItemType,
    decimal       PcsInBox,
    string        PackingType,
    decimal       BundleWeight,
    string        Uom,
    decimal       PcsInKg,
    decimal       PcsInBundle,
    decimal       ExpectedBoxes,
    decimal       MinOrderLevel,
    decimal       StandardCostRate,
    int           DisplayOrder);
