using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Computes per-item stock values as of a date (spec §7.6). Each item is costed
/// independently via <see cref="StockCostingEngine.Compute"/> using its resolved costing method.
/// </summary>
public static partial class StockValuationCalculator
{
    /// <summary>
    /// For every item of the company: <c>Key</c> item id → (asOf quantity, value) computed
    /// from its opening balance + the movement trail up to <paramref name="asOf"/>, using
    /// <paramref name="methodOverride"/> when given, otherwise the method resolved from the item and the
    /// company settings, and the company fiscal-year start.
    ///
    /// <para>Batched (perf): one tenant-filtered items query, one FY query, one movements query
    /// (<see cref="LoadMovementsAsync"/>) grouped in memory — no per-item queries.</para>
    /// </summary>
    public static async Task<Dictionary<Guid, (decimal Quantity, decimal Value)>> ComputePerItemBalancesAsync(
        IApplicationDbContext db,
        Guid companyId,
        DateOnly asOf,
        StockCostingMethod? methodOverride,
        CancellationToken cancellationToken)
    {
        var itemsQuery = db.StockItems
            .AsNoTracking()
            .Where(s => s.CompanyId == companyId)
            .Select(s => new
            {
                s.Id,
                s.OpeningStockQty,
                s.OpeningStockRate,
                s.PurchaseRate,
                s.CostingMethod,
                s.StandardCostsJson
            });

        var items = await itemsQuery.ToListAsync(cancellationToken);

        var result = new Dictionary<Guid, (decimal Quantity, decimal Value)>();
        // With no items the settings and movements queries are skipped entirely; the result is
        // then an empty dictionary, never null.
        if (items.Count == 0)
            return result;

        var (companyMethod, fyStartMonth) = await LoadCostingSettingsAsync(db, companyId, cancellationToken);

        var movementsByItem = await LoadMovementsAsync(db, companyId, asOf, cancellationToken);

        foreach (var item in items)
        {
            // A non-null override replaces both the item's own method and the company default for
            // every item, so one call values the whole company under a single method.
            var method = methodOverride ?? StockCostingEngine.Resolve(item.CostingMethod, companyMethod);
            var input = ToCostInput(item.OpeningStockQty, item.OpeningStockRate, item.PurchaseRate, item.StandardCostsJson);
            // Items with no movements up to asOf are still valued from their opening balance
            // alone, so every company item appears in the result.
            var movements = movementsByItem.GetValueOrDefault(item.Id) ?? new List<StockMovementEvent>();
            var computed = StockCostingEngine.Compute(method, input, movements, asOf, fyStartMonth);
            // Indexer assignment rather than Add, so a repeated id would overwrite instead of
            // throwing.
            result[item.Id] = (computed.Quantity, computed.Value);
        }

        return result;
    }

    /// <summary>
    /// Per-item valuation under EVERY costing method at once, on ONE set of batched queries:
    /// <c>Key</c> item id → (<c>StockCostingMethod</c> → value). Item set = the company's items whose id
    /// is in <paramref name="itemIds"/>; an empty <paramref name="itemIds"/> yields an empty result.
    ///
    /// <para>This is the engine behind the «Сравнение оценок» report: the movement trail is loaded ONCE
    /// (<see cref="LoadMovementsAsync"/>) and then replayed per method, which is far cheaper than calling
    /// <see cref="ComputePerItemBalancesAsync"/> once per method. Every item yields an entry
    /// for each of the <see cref="StockCostingMethodInfo.All"/> methods.</para>
    /// </summary>
    public static async Task<Dictionary<Guid, Dictionary<StockCostingMethod, decimal>>> ComputeComparisonAsync(
        IApplicationDbContext db,
        Guid companyId,
        IReadOnlySet<Guid> itemIds,
        DateOnly asOf,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<Guid, Dictionary<StockCostingMethod, decimal>>();
        // Returning before any query keeps an empty selection from costing three round trips.
        if (itemIds.Count == 0)
            return result;

        var itemsQuery = db.StockItems
            .AsNoTracking()
            .Where(s => s.CompanyId == companyId);

        var items = await itemsQuery
            .Select(s => new
            {
                s.Id,
                s.OpeningStockQty,
                s.OpeningStockRate,
                s.PurchaseRate,
                s.StandardCostsJson
            })
            .ToListAsync(cancellationToken);

        // Only the fiscal-year start month matters here, because every method in All is computed
        // explicitly and the company's default method is never consulted.
        var (_, fyStartMonth) = await LoadCostingSettingsAsync(db, companyId, cancellationToken);
        var movementsByItem = await LoadMovementsAsync(db, companyId, asOf, cancellationToken);

        // The id filter runs in memory after all company items are loaded, so ids from another
        // company or unknown ids simply produce no entry rather than an error.
        foreach (var item in items.Where(i => itemIds.Contains(i.Id)))
        {
            var input = ToCostInput(item.OpeningStockQty, item.OpeningStockRate, item.PurchaseRate, item.StandardCostsJson);
            var movements = movementsByItem.GetValueOrDefault(item.Id) ?? new List<StockMovementEvent>();

            // Each method replays the same movements list, so Compute is relied on not to mutate
            // it; a method that consumed or reordered it would skew every method computed after
            // it.
            var perMethod = StockCostingMethodInfo.All.ToDictionary(
                m => m,
                m => StockCostingEngine.Compute(m, input, movements, asOf, fyStartMonth).Value);

            result[item.Id] = perMethod;
        }

        return result;
    }
}
