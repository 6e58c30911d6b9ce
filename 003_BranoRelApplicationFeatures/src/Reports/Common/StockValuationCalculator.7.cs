using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Accounting.Ledger;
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
public static class StockValuationCalculator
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

    /// <summary>
    /// Projects an item onto the engine's <see cref="StockCostInput" />. The standard rate is the
    /// FIFO/LIFO fallback when the item has no opening rate.
    /// </summary>
    public static StockCostInput ToCostInput(
        decimal openingStockQty,
        decimal? openingStockRate,
        decimal? purchaseRate,
        string? standardCostsJson)
    {
        // The standard rate is read as active at the current UTC time, not at any cut date, so
        // every cut date shares one standard rate.
        var standard = StandardCostParser.TryGetActiveRate(standardCostsJson!, DateTimeOffset.UtcNow);
        // An opening rate of zero or null falls through to standard, then purchase rate, then 0.
        var fifoOpeningRate = (openingStockRate ?? 0m) > 0m
            ? openingStockRate!.Value
            : standard ?? purchaseRate ?? 0m;

        return new StockCostInput(openingStockQty, fifoOpeningRate, purchaseRate ?? 0m, standard ?? 0m);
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

    /// <summary>
    /// Every stock movement (account = stock account, line has quantity) on/before <paramref name="upTo" />,
    /// grouped by stock item and ordered chronologically — the input the costing engine replays.
    /// </summary>
    public static async Task<Dictionary<Guid, List<StockMovementEvent>>> LoadMovementsAsync(
        IApplicationDbContext db,
        Guid companyId,
        DateOnly? upTo,
        CancellationToken cancellationToken)
    {
        // Zero-quantity lines and lines without a positive total amount are excluded, as are
        // archived vouchers; a null upTo loads all dates.
        var rows = await db.JournalLines.AsNoTracking()
            .Where(l => l.AccountId != null
                        && l.StockItemId != null
                        && l.Quantity != null
                        && l.Quantity != 0
                        && l.TotalAmount > 0
                        && l.Voucher.CompanyId == companyId
                        && !l.Voucher.IsArchived
                        && (upTo == null || l.Voucher.Date <= upTo))
            .Select(l => new
            {
                StockItemId = l.StockItemId!.Value,
                l.Voucher.Date,
                l.Voucher.CreatedAtTime,
                l.Voucher.VoucherNumber,
                l.Voucher.VoucherCategory,
                l.Quantity,
                l.TotalAmount,
                l.RateOverride,
                l.RateSignOverride,
            })
            .ToListAsync(cancellationToken);

        // Ties on date are broken by creation time, then voucher number, so the replay order is
        // deterministic for same-day movements.
        return rows
            .GroupBy(r => r.StockItemId)
            .ToDictionary(
                g => g.Key,
                g => g
                    .OrderBy(r => r.Date)
                    .ThenBy(r => r.CreatedAtTime)
                    .ThenBy(r => r.VoucherNumber)
                    .Select(r => StockValuationReplay.ToEvent(
                        r.Date,
                        r.CreatedAtTime,
                        r.VoucherNumber,
                        r.VoucherCategory,
                        r.Quantity,
                        r.TotalAmount,
                        r.RateOverride,
                        r.RateSignOverride))
                    .ToList());
    }
}
