using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// One inward-or-outward leg of stock — the common denominator the
/// costing engine reads off item, vendor-bill and inbound-challan
/// lines alike.
/// </summary>
public sealed record StockMovementRow(
    Guid StockItemId,
    DateOnly VoucherDate,
    DateTimeOffset CreatedAtUtc,
    string VoucherNumber,
    VoucherCategory Category,
    decimal Quantity,
    decimal Rate,
    decimal Amount,
    bool IsInward);

/// <summary>
/// Everything the cost engine needs: the items of a company, their
/// movements bucketed by item, the company's default costing method,
/// the financial-year start month and the report end date.
/// </summary>
public sealed class StockMovementSource
{
    public required IReadOnlyList<StockItem> Items { get; init; }
    /// <summary>
    /// Movements are keyed by stock item id; each list holds only that item's rows, so the engine
    /// can cost one item without scanning every other item's movements.
    /// </summary>
    public required IReadOnlyDictionary<Guid, List<StockMovementRow>> ByItem { get; init; }
    /// <summary>
    /// Null when the company sets no default costing method.
    /// </summary>
    public required StockCostingMethod? CompanyMethod { get; init; }
    /// <summary>
    /// Month number on which the financial year begins.
    /// </summary>
    public required int FyStartMonth { get; init; }
    public required DateOnly ToDate { get; init; }
}
