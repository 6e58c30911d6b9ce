using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Queries;
using BranoRel.Domain.Common;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Values current stock per item with the shared <see cref="StockCostingEngine"/>.
/// </summary>
public static partial class StockValuationCalculator
{
    /// <summary>
    /// Total current inventory value, each item valued under its resolved costing method, plus the
    /// total every costing method would give. Both are rounded to two decimals.
    /// </summary>
    public static async Task<(decimal Total, Dictionary<StockCostingMethod, decimal> MethodTotals)> ComputeTotalAsync(
        IApplicationDbContext db, Guid companyId, DateOnly asOf, CancellationToken cancellationToken)
    {
        // Only the fields the costing input needs are projected, untracked, since nothing is
        // written back.
        var items = await db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == companyId)
            .Select(s => new
            {
                s.Id,
                s.OpeningStockQty,
                s.OpeningStockRate,
                s.PurchaseRate,
                s.CostingMethod,
                s.StandardCostsJson
            })
            .ToListAsync(cancellationToken);

        // Seeded with every method so each reads back as zero when there is nothing to value.
        var methodTotals = StockCostingMethodInfo.All.ToDictionary(m => m, _ => 0m);

        decimal total = 0m;
        // Settings and movements are loaded only when there are items, so an empty company costs
        // one query and returns zeros.
        if (items.Count > 0)
        {
            var (defaultMethod, depth) = await LoadCostingSettingsAsync(db, companyId, cancellationToken);
            var movements = await LoadMovementsAsync(db, companyId, asOf, cancellationToken);

            foreach (var i in items)
            {
                var input = ToCostInput(i.OpeningStockQty, i.OpeningStockRate, i.PurchaseRate, i.StandardCostsJson);
                // Items with no movements up to asOf are still valued from their opening stock and
                // rates.
                var itemMovements = movements.GetValueOrDefault(i.Id) ?? [];

                foreach (var m in StockCostingMethodInfo.All)
                {
                    methodTotals[m] += StockCostingEngine.Compute(m, input, itemMovements, asOf, depth).Value;
                }

                // The item's own method wins over the company default; this total is computed
                // separately from the per-method loop, so it also counts items whose method is not
                // in StockCostingMethodInfo.All.
                total += StockCostingEngine.Compute(
                    StockCostingEngine.Resolve(i.CostingMethod, defaultMethod), input, itemMovements, asOf, depth).Value;
            }
        }

        // Sums are rounded once at the end, not per item, so per-item fractions are not lost; for
        // example 0.004 + 0.004 gives 0.01, not 0.00.
        return (Math.Round(total, 2, MidpointRounding.AwayFromZero),
            methodTotals.ToDictionary(kv => kv.Key, kv => Math.Round(kv.Value, 2, MidpointRounding.AwayFromZero)));
    }

    /// <summary>
    /// Closing value as at <paramref name="asOf"/> under the company's current costing, and the
    /// value every costing method would give, for the method comparison.
    /// </summary>
    public static Task<(decimal Total, Dictionary<StockCostingMethod, decimal> MethodTotals)> CompareMethodsAsync(
        IApplicationDbContext db, Guid companyId, DateOnly asOf, CancellationToken cancellationToken)
        => ComputeTotalAsync(db, companyId, asOf, cancellationToken);
}
