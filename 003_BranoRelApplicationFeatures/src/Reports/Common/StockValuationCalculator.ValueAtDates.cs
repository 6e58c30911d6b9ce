using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Computes stock value at a set of past dates for a company in a single pass: one query each for
/// the items, the costing settings, and the movements (bounded by the day before the latest date), then — per item
/// — replays the valuation up to each date and sums it.
///
/// The replay uses <see cref="StockCostingEngine" /> and works on-the-fly from the entries, so it does not
/// depend on the item's stored running quantity, rate or value fields.
/// </summary>
public static partial class StockValuationCalculator
{
    public static async Task<Dictionary<DateOnly, decimal>> ComputeAsync(
        IApplicationDbContext db,
        Guid companyId,
        IReadOnlyCollection<DateOnly> cutDates,
        CancellationToken cancellationToken)
    {
        // Duplicate dates collapse and ordering puts the latest date last, which the upper bound
        // for loading movements relies on.
        var dates = cutDates.Distinct().OrderBy(d => d).ToList();
        var result = dates.ToDictionary(c => c, _ => 0m);
        // No dates gives an empty result without touching the database.
        if (dates.Count == 0) return result;

        var maxCut = dates[^1];

        var items = await db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == companyId)
            .Select(s => new
            {
                s.Id,
                s.OpeningStockQty,
                s.OpeningStockRate,
                s.PurchaseRate,
                s.CostingMethod,
                s.StandardCostsJson,
            })
            .ToListAsync(cancellationToken);

        // With no items, every date maps to 0.
        if (items.Count == 0) return result;

        var (companyStockCostingMethod, financialYearStartMonth) =
            await LoadCostingSettingsAsync(db, companyId, cancellationToken);

        var movementsByItem = await LoadMovementsAsync(
            db,
            companyId,
            StockCostingEngine.DayBefore(maxCut),
            cancellationToken);

        foreach (var item in items)
        {
            var method = StockCostingEngine.Resolve(item.CostingMethod, companyStockCostingMethod);
            var input = ToCostInput(item.OpeningStockQty, item.OpeningStockRate, item.PurchaseRate, item.StandardCostsJson);
            // Items with no movements still get replayed, so opening stock alone contributes
            // value.
            IReadOnlyList<StockMovementEvent> events = movementsByItem.GetValueOrDefault(item.Id) ?? [];

            foreach (var cut in dates)
            {
                var value = StockCostingEngine.Compute(
                    method,
                    input,
                    events,
                    StockCostingEngine.DayBefore(cut),
                    financialYearStartMonth).Value;
                // Unrounded item values are summed; rounding happens once per date at the end, so
                // two items at 0.004 each give 0.01 rather than 0.00.
                result[cut] += value;
            }
        }

        // Midpoint values round away from zero, so 10.005 becomes 10.01 and -10.005 becomes
        // -10.01.
        return result.ToDictionary(kv => kv.Key, kv => decimal.Round(kv.Value, 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>The company's global stock costing method, plus its financial-year start month.</summary>
    public static async Task<(StockCostingMethod? Method, int FinancialYearStartMonth)> LoadCostingSettingsAsync(
        IApplicationDbContext db,
        Guid companyId,
        CancellationToken cancellationToken)
    {
        var settings = await db.Companies.AsNoTracking()
            .Where(c => c.Id == companyId)
            .Select(c => new { c.StockCostingMethod, c.CurrentFinancialYearFrom })
            .FirstOrDefaultAsync(cancellationToken);

        // A missing company yields no global method and an April financial-year start.
        if (settings is null) return (null, 4);

        // An unset financial-year date also falls back to April.
        var startMonth = settings.CurrentFinancialYearFrom == default
            ? 4
            : settings.CurrentFinancialYearFrom.Month;

        return (settings.StockCostingMethod, startMonth);
    }
}
