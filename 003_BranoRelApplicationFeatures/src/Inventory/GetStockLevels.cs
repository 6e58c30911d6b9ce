using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory;

/// <summary>
/// One line of the reorder-alert report: on-hand stock for an item set
/// against its planning thresholds, with the status and suggested order
/// pre-calculated.
/// </summary>
public record StockLevelDto(
    Guid StockItemId,
    string Name,
    string PartNumber,
    string? ItemGroupName,
    string? StockCategoryName,
    string UnitSymbol,
    decimal CurrentStock,
    decimal ReorderLevel,
    decimal MinimumStock,
    decimal ReorderQuantity,
    string Status,
    decimal SuggestedOrder,
    bool IsActive);

public record GetStockLevelsQuery(Guid CompanyId, bool IncludeInactive = false)
    : IRequest<IReadOnlyList<StockLevelDto>>, ICompanyScopedRequest;

/// <summary>
/// Minimum is tested strictly (below), reorder inclusively (at or below); a threshold of zero or
/// less counts as unset.
/// </summary>
public static class StockLevelRules
{
    /// <summary>'Below minimum', 'Reorder', 'OK' or 'Not set' from the current stock and the thresholds.</summary>
    public static string Status(decimal stock, decimal reorder, decimal minimum)
    {
        // Below minimum takes priority, so stock 3 with minimum 5 and reorder 10 gives "Below
        // minimum", not "Reorder".
        if (minimum > 0 && stock < minimum) return "Below minimum";
        if (reorder > 0 && stock <= reorder) return "Reorder";
        return reorder <= 0 && minimum <= 0 ? "Not set" : "OK";
    }

    /// <summary>
    /// How much to order to get back up to the reorder point (and clear the
    /// minimum), but never less than the standing reorder quantity.
    /// </summary>
    public static decimal SuggestedOrder(decimal stock, decimal reorder, decimal minimum, decimal reorderQty)
    {
        // This uses the same triggers as Status, so "OK" and "Not set" always give 0.
        var triggered = (reorder > 0 && stock <= reorder) || (minimum > 0 && stock < minimum);
        if (!triggered) return 0;

        // The gap is measured to the higher threshold: stock 4, reorder 10, minimum 6 gives 6;
        // with reorderQty 20 the result is 20.
        var toTarget = Math.Max(0, Math.Max(reorder, minimum) - stock);
        return Math.Max(reorderQty, toTarget);
    }
}
