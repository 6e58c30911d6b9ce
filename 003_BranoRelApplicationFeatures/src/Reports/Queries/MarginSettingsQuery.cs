using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>Describes the costing methods the margin report can use and the one currently active.</summary>
public record GetMarginCostingQuery(Guid CompanyId) : IRequest<MarginCostingDto>, ICompanyScopedRequest;

/// <summary>Readable names and descriptions of the sales-margin costing methods and manufactured-item bases.</summary>
public static class MarginCostingInfo
{
    /// <summary>Readable name of a margin costing method.</summary>
    public static string Name(MarginCostingMethod method) => method switch
    {
        MarginCostingMethod.WeightedAverage => "Weighted average",
        MarginCostingMethod.LastPurchase => "Last purchase cost",
        MarginCostingMethod.ItemMasterRate => "Item master purchase rate",
        _ => "FIFO (first in, first out)"
    };

    /// <summary>Readable description of a margin costing method.</summary>
    public static string Description(MarginCostingMethod method) => method switch
    {
        MarginCostingMethod.WeightedAverage => "Each sale is costed at the average cost of the stock on hand at that moment (recomputed after every purchase or production).",
        MarginCostingMethod.LastPurchase => "Each sale is costed at the rate of the latest purchase (or production) on or before the sale date.",
        MarginCostingMethod.ItemMasterRate => "Each sale is costed at the purchase rate typed in the stock item master - a planning figure, not what the stock really cost. Items with no master purchase rate use FIFO.",
        _ => "Each sale uses up the oldest stock first, at what that stock really cost on its purchase invoice, manufacturing journal or opening balance. Recommended (AS-2 / Ind AS 2)."
    };

    /// <summary>Readable name of a manufactured-item cost basis.</summary>
    public static string Name(ProductionCostBasis basis) => basis switch
    {
        ProductionCostBasis.JournalRate => "Rate saved on the manufacturing journal",
        _ => "Actual cost of the materials used"
    };

    /// <summary>Readable description of a manufactured-item cost basis.</summary>
    public static string Description(ProductionCostBasis basis) => basis switch
    {
        ProductionCostBasis.JournalRate => "A manufactured item costs what the manufacturing journal saved for it. The journal prices raw materials at the rate shown when it was entered (usually the item master purchase rate).",
        _ => "A manufactured item costs what its raw materials really cost (taken from their purchases with the method above) plus the overheads and by-product adjustments entered on the manufacturing journal."
    };

    /// <summary>Builds the read-only description of the methods and the effective ones.</summary>
    public static MarginCostingDto Build(
        MarginCostingMethod? method,
        ProductionCostBasis? production)
    {
        // A null setting means the company default, which resolves to FIFO for the cost method and
        // to actual production cost for manufactured items.
        var activeMethod = method ?? MarginCostingMethod.Fifo;
        var activeBasis = production ?? ProductionCostBasis.ActualMaterialCost;

        // The last sentence depends on the active method: only ItemMasterRate says master purchase
        // rates are the cost; every other method says they serve only as a fallback.
        var summary =
            $"Margin = sales value (before tax, after discount) - cost of the goods sold. " +
            $"Cost method: {Name(activeMethod)}. " +
            $"Manufactured items: {Name(activeBasis).ToLowerInvariant()}. " +
            "Item master purchase rates are " +
            (activeMethod == MarginCostingMethod.ItemMasterRate ? "used as the cost." : "not used (only when an item has no cost history at all).");

        // The raw settings are passed alongside the resolved ones so the caller can tell an
        // explicit choice from an inherited default.
        return new MarginCostingDto(
            method,
            activeMethod,
            Name(activeMethod),
            Description(activeMethod),
            production,
            activeBasis,
            Name(activeBasis),
            Description(activeBasis),
            summary,
            Enum.GetValues<MarginCostingMethod>()
                .Select(m => new MarginCostingOptionDto(m.ToString(), Name(m), Description(m))).ToList(),
            Enum.GetValues<ProductionCostBasis>()
                .Select(b => new MarginCostingOptionDto(b.ToString(), Name(b), Description(b))).ToList());
    }

    /// <summary>Parses a setting value as one of the enum's names; null, empty or "default" means "default".</summary>
    /// <returns>True for a valid name (or a default value); false for an unrecognised text.</returns>
    public static bool TryParse<T>(string? text, out T? value) where T : struct, Enum
    {
        // Cleared first so every false return leaves the out value null.
        value = null;
        // Null, whitespace-only and "default" in any case all succeed with a null value, which
        // callers read as "use the company default", so they are not errors.
        if (string.IsNullOrWhiteSpace(text) || string.Equals(text.Trim(), "default", StringComparison.OrdinalIgnoreCase))
            return true;

        // Enum.TryParse alone would take a numeric string such as "7" and return an undefined
        // value, so IsDefined rejects values outside the enum and the int check rejects any
        // all-digit text, leaving only enum names (matched case-insensitively, surrounding spaces
        // trimmed).
        if (Enum.TryParse<T>(text.Trim(), true, out var parsed) && Enum.IsDefined(parsed) && !int.TryParse(text.Trim(), out _))
        {
            value = parsed;
            return true;
        }
        // Unrecognised text returns false with value left null, so a caller cannot tell it from a
        // default unless it checks the result.
        return false;
    }
}
