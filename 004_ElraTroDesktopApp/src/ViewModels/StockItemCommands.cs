#nullable enable
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Inventory.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Composes the desktop's <see cref="UpdateStockItemCommand"/>. The MRP lives in its own backend field, so
/// it is sent as <c>Mrp</c> — no longer smuggled into <c>Description</c>. A legacy "MRP:&lt;n&gt;" value already
/// sitting in <c>Description</c> is migrated on first save and never written back out.
/// </summary>
internal static class StockItemCommands
{
    /// <summary>
    /// The alternate factor is only sent when an alternate unit is chosen. A legacy MRP description
    /// is sent as null, which clears it.
    /// </summary>
    public static UpdateStockItemCommand Update(
        StockItemDto current, Guid companyId, string name, decimal salesRate, decimal purchaseRate,
        string? hsnCode, decimal? gstRatePercent, List<string>? aliases, string? partNumber, string? barcode,
        Guid? alternateUnitId, decimal? alternateFactor, Guid? itemGroupId, decimal mrp, decimal reorderLevel,
        string? costingMethod = null, bool? isActive = null)
        => new(
            current.Id, companyId, name, salesRate, purchaseRate, hsnCode, gstRatePercent, aliases,
            partNumber, barcode, alternateUnitId, alternateUnitId.HasValue ? alternateFactor : null, itemGroupId,
            null,
            // Carry every other setup field through unchanged so an edit made here doesn't blank it.
            current.UanCode, current.ProductType, current.Category, current.StockCategoryId, current.Moq,
            current.Material, current.NetWeight, current.GrossWeight, current.LeadTime,
            IsLegacyMrp(current.Description) ? null : current.Description,
            costingMethod,
            null,
            Mrp: mrp,
            ReorderLevel: reorderLevel,
            IsActive: isActive);

    /// <summary>The item's MRP — the real backend field, falling back once to the legacy "MRP:&lt;n&gt;" encoding.</summary>
    public static decimal MrpOf(StockItemDto item)
    {
        // A stored Mrp is used as it is, even when it is zero, and the description is then never
        // looked at.
        if (item.Mrp.HasValue)
        {
            return item.Mrp.Value;
        }

        // The number is read after the four-character prefix and up to the first ';'. For example,
        // "MRP: 149.50;pack of 2" gives 149.50. Text that will not parse, or a value of zero or
        // below, gives 0m.
        return IsLegacyMrp(item.Description)
               && decimal.TryParse(item.Description![4..].Split(';')[0].Trim(),
                   System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture,
                   out var legacy) && legacy > 0
                   ? legacy
                   : 0m;
    }

    /// <summary>
    /// Length &gt; 4 means a bare "MRP:" is not treated as legacy, so it is kept as an ordinary
    /// description. The prefix match ignores case, so "mrp:12" also counts.
    /// </summary>
    public static bool IsLegacyMrp(string? description)
        => description is { Length: > 4 } && description.StartsWith("MRP:", StringComparison.OrdinalIgnoreCase);
}
