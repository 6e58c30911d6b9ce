using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Computes stock quantities and values per item using the company's configured costing
/// method: weighted average by replaying movements, any other method through the shared
/// costing engine.
/// </summary>
public static partial class StockValuationCalculator
{
    /// <summary>Subset of stock item fields used to apply the configured costing method.</summary>
    public sealed record StockCostSeed(
        Guid Id,
        decimal OpeningStockQty,
        decimal OpeningStockRate,
        decimal PurchaseRate)
    {
        /// <summary>
        /// Copies only the fields needed for voucher-time costing, so callers holding full entities
        /// share the same path.
        /// </summary>
        public static StockCostSeed From(StockItem item) =>
            new(item.Id, item.OpeningStockQty, item.OpeningStockRate, item.PurchaseRate);
    }

    private sealed partial record CostMovement(
        Guid StockItemId,
        Guid VoucherId,
        DateOnly VoucherDate,
        DateTimeOffset CreatedAtUtc,
        string VoucherNumber,
        VoucherCategory Category,
        decimal Quantity,
        decimal Rate,
        decimal Amount,
        bool IsInward);

    private static StockCostInput ToCostInput(decimal openingQty, decimal openingRate, decimal purchaseRate, string? standardCostsJson) =>
        new(openingQty, openingRate, purchaseRate, StockCostingMethodInfo.ParseStandardRates(standardCostsJson));

    /// <summary>
    /// Loads voucher-level movement events per stock item (direction, category, quantity,
    /// rate and amount) in posting order. Excludes cancelled vouchers. A null
    /// <paramref name="upTo"/> loads the full history.
    /// </summary>
    private static async Task<Dictionary<Guid, List<StockMovementEvent>>> LoadMovementsAsync(
        IApplicationDbContext db, Guid companyId, DateOnly? upTo, CancellationToken cancellationToken)
    {
        var baseQuery = db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && v.Status == VoucherStatus.Posted);
        if (upTo.HasValue)
            baseQuery = baseQuery.Where(v => v.VoucherDate <= upTo.Value);

        // Ordering by voucher date, then creation time, then voucher number fixes the replay sequence;
        // running averages depend on it, so changing the order changes values.
        var split = await baseQuery
            .SelectMany(v => v.ItemLines.Select(il => new
            {
                il.StockItemId,
                il.Quantity,
                il.Rate,
                il.Amount,
                il.IsInward,
                il.VoucherId,
                v.VoucherDate,
                v.CreatedAtUtc,
                v.VoucherNumber,
                ResolvedCategory = (VoucherCategory?)v.VoucherType.Category
            }))
            .OrderBy(e => e.VoucherDate)
            .ThenBy(e => e.CreatedAtUtc)
            .ThenBy(e => e.VoucherNumber)
            .ToListAsync(cancellationToken);

        var rows = new List<CostMovement>(split.Count);
        foreach (var e in split)
        {
            // Lines whose category cannot be resolved from the voucher or its type are dropped and
            // never affect quantity or value.
            if (e.ResolvedCategory is not { } category)
                continue;
            // Direction is carried per line; the categories handled in ApplyMovement that switch on
            // direction rely on it.
            var isInward = e.IsInward;
            rows.Add(new CostMovement(e.StockItemId, e.VoucherId, e.VoucherDate, e.CreatedAtUtc,
                e.VoucherNumber ?? string.Empty, category, e.Quantity, e.Rate, e.Amount, isInward));
        }

        // Grouping keeps the sorted order within each item's list.
        return rows
            .GroupBy(r => r.StockItemId)
            .ToDictionary(
                g => g.Key,
                g => g.Select(r => new StockMovementEvent(r.VoucherDate, r.Category, r.IsInward,
                    r.Quantity, r.Rate, r.Amount, r.VoucherId)).ToList());
    }

    /// <summary>
    /// Closing stock value of all items as at a date (movements up to and including it),
    /// using the company's configured costing method.
    /// </summary>
    public static Task<Dictionary<Guid, (decimal Quantity, decimal Value)>> GetItemClosingAsOfAsync(
        IApplicationDbContext db, Guid companyId, DateOnly asOf, CancellationToken cancellationToken)
        => GetItemClosingAsOfAsync(db, companyId, asOf, null, cancellationToken);

    /// <summary>
    /// As <see cref="GetItemClosingAsOfAsync(IApplicationDbContext, Guid, DateOnly, CancellationToken)"/>,
    /// with an optional method override: when null the company's configured method applies;
    /// an explicit method lets reports show a different costing.
    /// </summary>
    public static async Task<Dictionary<Guid, (decimal Quantity, decimal Value)>> GetItemClosingAsOfAsync(
        IApplicationDbContext db, Guid companyId, DateOnly asOf, StockCostingMethod? methodOverride,
        CancellationToken cancellationToken)
    {
        var items = await db.StockItems.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted)
            .Select(i => new
            {
                i.Id,
                i.OpeningStockQty,
                i.OpeningStockRate,
                i.PurchaseRate,
                i.StandardCostsJson,
                CostingMethod = i.CostingMethod
            })
            .ToListAsync(cancellationToken);

        StockCostingMethod? companyMethod;
        int fyStartMonth;
        // An override replaces only the method; the financial-year start month still comes from
        // company settings and defaults to 4 when no settings row exists.
        if (methodOverride.HasValue)
        {
            companyMethod = methodOverride;
            (_, fyStartMonth) = await LoadCostingSettingsAsync(db, companyId, cancellationToken);
        }
        else
        {
            (companyMethod, fyStartMonth) = await LoadCostingSettingsAsync(db, companyId, cancellationToken);
        }
        var movByItem = await LoadMovementsAsync(db, companyId, asOf, cancellationToken);

        var result = new Dictionary<Guid, (decimal Quantity, decimal Value)>();
        foreach (var item in items)
        {
            // Opening rate takes priority, then purchase rate; with neither positive the base rate
            // is zero and opening stock carries no value.
            var baseRate = item.OpeningStockRate > 0 ? item.OpeningStockRate
                : item.PurchaseRate > 0 ? item.PurchaseRate : 0m;
            // The item's own costing method, if set, is resolved against the company method; only
            // weighted average is replayed here, and every other method goes to the engine.
            var method = StockCostingEngine.Resolve(item.CostingMethod, companyMethod);
            var mov = movByItem.GetValueOrDefault(item.Id) ?? new List<StockMovementEvent>();

            decimal qty, value;
            if (method == StockCostingMethod.MovingAverage)
            {
                qty = item.OpeningStockQty;
                value = qty * baseRate;
                foreach (var m in mov)
                    ApplyMovement(ref qty, ref value, m.Category, m.IsInward, m.Quantity, m.Amount, m.Rate, baseRate);
            }
            else
            {
                var input = ToCostInput(item.OpeningStockQty, item.OpeningStockRate, item.PurchaseRate, item.StandardCostsJson);
                var res = StockCostingEngine.Compute(method, input, mov, asOf, fyStartMonth);
                qty = res.Quantity;
                value = res.Value;
            }
            result[item.Id] = (qty, value);
        }

        return result;
    }

    /// <summary>
    /// Closing per-unit value per item under every costing method as at a date.
    /// For method-comparison evaluation.
    /// </summary>
    public static async Task<Dictionary<Guid, Dictionary<StockCostingMethod, decimal>>> GetItemClosingForMethodsAsync(
        IApplicationDbContext db, Guid companyId, DateOnly asOf, IReadOnlySet<Guid> itemIds,
        CancellationToken cancellationToken)
    {
        var items = await db.StockItems.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted
                && itemIds.Contains(i.Id))
            .Select(i => new
            {
                i.Id,
                i.OpeningStockQty,
                i.OpeningStockRate,
                i.PurchaseRate,
                i.StandardCostsJson
            })
            .ToListAsync(cancellationToken);

        var (_, fyStartMonth) = await LoadCostingSettingsAsync(db, companyId, cancellationToken);
        var movByItem = await LoadMovementsAsync(db, companyId, asOf, cancellationToken);

        var result = new Dictionary<Guid, Dictionary<StockCostingMethod, decimal>>();
        foreach (var item in items)
        {
            var perMethod = new Dictionary<StockCostingMethod, decimal>();
            var input = ToCostInput(item.OpeningStockQty, item.OpeningStockRate, item.PurchaseRate, item.StandardCostsJson);
            var mov = movByItem.GetValueOrDefault(item.Id) ?? new List<StockMovementEvent>();
            var rateSettingMov = mov.LastOrDefault(m => m.Rate > 0 && IsRateSettingMovement(m.Category, m.IsInward));
            // Unlike the other paths, a zero opening rate and a zero or negative purchase rate
            // pass through unclamped.
            var baseRate = item.OpeningStockRate > 0 ? item.OpeningStockRate : item.PurchaseRate;
            // Here the fallback is the purchase rate, whereas the rates-and-quantities path falls
            // back to the base rate.
            var lastInwardRate = rateSettingMov?.Rate ?? item.PurchaseRate;
            foreach (var method in Enum.GetValues<StockCostingMethod>())
            {
                decimal qty, value;
                if (method == StockCostingMethod.MovingAverage)
                {
                    qty = item.OpeningStockQty;
                    value = qty * baseRate;
                    foreach (var m in mov)
                        ApplyMovement(ref qty, ref value, m.Category, m.IsInward, m.Quantity, m.Amount, m.Rate, baseRate);
                }
                else
                {
                    var r = StockCostingEngine.Compute(method, input, mov, asOf, fyStartMonth);
                    qty = r.Quantity;
                    value = r.Value;
                }
                // A per-unit value is used only when both quantity and value are positive;
                // otherwise the latest purchase or inward manufacturing rate, then the base rate,
                // stands in.
                perMethod[method] = (qty > 0 && value > 0) ? value / qty
                    : lastInwardRate > 0 ? lastInwardRate : baseRate;
            }

            result[item.Id] = perMethod;
        }

        return result;
    }

    /// <summary>
    /// Stock value just before each of the given cut dates (movements strictly before the cut),
    /// using the configured costing method.
    /// </summary>
    public static async Task<Dictionary<DateOnly, decimal>> GetStockValueBeforeDatesAsync(
        IApplicationDbContext db, Guid companyId, IReadOnlyCollection<DateOnly> cutDates,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<DateOnly, decimal>();
        if (cutDates.Count == 0) return result;
        // Duplicates are removed so each date is computed once; each date still runs a full
        // closing query.
        var ordered = cutDates.Distinct().OrderBy(d => d).ToArray();

        foreach (var cutDate in ordered)
        {
            if (cutDate == DateOnly.MinValue)
            {
                result[cutDate] = 0m;
                continue;
            }
            // Closing as of the previous day covers movements strictly before the cut date.
            // DateOnly.MinValue has no previous day, so it is set to zero above instead of
            // underflowing.
            var closing = await GetItemClosingAsOfAsync(db, companyId, cutDate.AddDays(-1), cancellationToken);
            result[cutDate] = closing.Values.Sum(v => v.Value);
        }

        return result;
    }

    /// <summary>Applies a single stock movement to a running (quantity, value) pair.</summary>
    public static void ApplyMovement(
        ref decimal qty, ref decimal val,
        VoucherCategory category, bool isInward,
        decimal movQty, decimal movAmount, decimal movRate, decimal baseRateFallback)
    {
        // A positive stored amount wins; otherwise the line is priced as qty × rate, e.g. 5 × 12 =
        // 60. A zero or negative amount with no rate adds nothing to value.
        var amt = movAmount > 0 ? movAmount : movQty * movRate;
        // Outward lines may carry no rate: price the deduction off the stock's own
        // per-unit value (value / qty), falling back to the base rate.
        var outUnit = qty > 0 && val > 0 ? val / qty : baseRateFallback;
        // A zero or negative base rate can still leave outUnit at zero or below, so such
        // deductions then remove quantity without removing value.
        if (outUnit <= 0) outUnit = baseRateFallback;
        switch (category)
        {
            case VoucherCategory.Purchase:
                qty += movQty;
                val += amt;
                break;
            case VoucherCategory.CreditNote:
                // Sales return back into stock, at the stock's per-unit value (not the sale price).
                qty += movQty;
                val += movQty * outUnit;
                break;
            // These deduct at the stock's current per-unit value rather than the line amount, so
            // the running average is kept instead of being shifted by the document price (a sale's
            // price is its revenue, not the cost of the goods that left).
            case VoucherCategory.Sales:
            case VoucherCategory.DebitNote:
            case VoucherCategory.DeliveryNote:
                qty -= movQty;
                val -= movQty * outUnit;
                break;
            // Per-line direction: a rated line moves its own amount; an outward line
            // without value is priced at the stock's per-unit value.
            case VoucherCategory.StockJournal:
            case VoucherCategory.ManufacturingJournal:
            case VoucherCategory.MaterialIn:
            case VoucherCategory.MaterialOut:
                if (isInward)
                {
                    qty += movQty;
                    val += amt;
                }
                else
                {
                    qty -= movQty;
                    // An outward line with its own positive amount removes that amount; only a
                    // valueless line falls back to the per-unit value.
                    val -= amt > 0 ? amt : movQty * outUnit;
                }
                break;
            // Physical stock replaces the running quantity outright and revalues it at the
            // pre-count per-unit value; e.g. 10 units worth 200 counted as 8 gives 8 × 20 = 160.
            case VoucherCategory.PhysicalStock:
                qty = movQty;
                val = qty * outUnit;
                break;
        }
    }

    /// <summary>Valuation rate per stock item — a thin wrapper over the rate-and-quantity computation.</summary>
    public static async Task<Dictionary<Guid, decimal>> GetItemValuationRatesAsync(
        IApplicationDbContext db, Guid companyId,
        IReadOnlyCollection<StockItem> items, CancellationToken cancellationToken)
    {
        var rates = await GetItemValuationRatesAndQuantitiesAsync(db, companyId, items, cancellationToken);
        return rates.ToDictionary(kv => kv.Key, kv => kv.Value.Rate);
    }

    /// <summary>Per-item valuation and quantity as of the full ledger.</summary>
    public static async Task<Dictionary<Guid, (decimal Rate, decimal Quantity)>> GetItemValuationRatesAndQuantitiesAsync(
        IApplicationDbContext db, Guid companyId,
        IReadOnlyCollection<StockItem> items, CancellationToken cancellationToken)
    {
        if (items.Count == 0)
            return new();

        var (companyMethod, fyStartMonth) = await LoadCostingSettingsAsync(db, companyId, cancellationToken);
        var movByItem = await LoadMovementsAsync(db, companyId, null, cancellationToken);

        var result = new Dictionary<Guid, (decimal Rate, decimal Quantity)>();
        foreach (var item in items)
        {
            var baseRate = item.OpeningStockRate > 0 ? item.OpeningStockRate
                : item.PurchaseRate > 0 ? item.PurchaseRate : 0m;
            var method = StockCostingEngine.Resolve(item.CostingMethod, companyMethod);
            var mov = movByItem.GetValueOrDefault(item.Id) ?? new List<StockMovementEvent>();
            var rateSettingMov = mov.LastOrDefault(m => m.Rate > 0 && IsRateSettingMovement(m.Category, m.IsInward));
            var lastInwardRate = rateSettingMov?.Rate ?? baseRate;

            decimal qty, val;
            if (method == StockCostingMethod.MovingAverage)
            {
                qty = item.OpeningStockQty;
                val = qty * baseRate;
                foreach (var m in mov)
                    ApplyMovement(ref qty, ref val, m.Category, m.IsInward, m.Quantity, m.Amount, m.Rate, baseRate);
            }
            else
            {
                var input = ToCostInput(item.OpeningStockQty, item.OpeningStockRate, item.PurchaseRate, item.StandardCostsJson);
                // DateOnly.MaxValue as the as-of date, paired with the unbounded movement load,
                // values the item over its whole ledger.
                var res = StockCostingEngine.Compute(method, input, mov, DateOnly.MaxValue, fyStartMonth);
                qty = res.Quantity;
                val = res.Value;
            }
            decimal uv;
            if (qty > 0 && val > 0)
                uv = val / qty;
            else if (lastInwardRate > 0)
                uv = lastInwardRate;
            else
                uv = baseRate;

            // The returned rate is rounded to 2 places, half away from zero; the quantity is left
            // unrounded.
            result[item.Id] = (Math.Round(uv, 2, MidpointRounding.AwayFromZero), qty);
        }

        return result;
    }

    /// <summary>
    /// Voucher-time average cost per (item, voucher): cost = value/qty of stock on hand
    /// as of that voucher, excluding later movements.
    /// </summary>
    public static async Task<Dictionary<(Guid StockItemId, Guid VoucherId), decimal>> GetCostRatesAtVouchersAsync(
        IApplicationDbContext db, Guid companyId,
        IReadOnlyCollection<StockCostSeed> items, IReadOnlyCollection<Guid> voucherIds, CancellationToken cancellationToken)
    {
        var result = new Dictionary<(Guid, Guid), decimal>();
        if (items.Count == 0 || voucherIds.Count == 0) return result;

        var voucherSet = voucherIds.ToHashSet();
        void Record(Guid itemId, Guid voucherId, decimal rate)
        {
            // Non-positive rates are dropped, so callers find no entry rather than a zero for
            // items with no usable cost at that voucher.
            if (rate > 0) result[(itemId, voucherId)] = Math.Round(rate, 2, MidpointRounding.AwayFromZero);
        }

        var movByItem = await LoadMovementsAsync(db, companyId, null, cancellationToken);
        foreach (var seed in items)
        {
            // Items with no movements at all get no entries, even if they have opening stock.
            if (!movByItem.TryGetValue(seed.Id, out var mov)) continue;
            var baseRate = seed.OpeningStockRate > 0 ? seed.OpeningStockRate
                : seed.PurchaseRate > 0 ? seed.PurchaseRate : 0m;
            var qty = seed.OpeningStockQty;
            var value = qty * baseRate;
            foreach (var m in mov)
            {
                // The rate is recorded before the movement is applied, so it reflects stock on
                // hand just before this voucher. Only the first line of a voucher for an item is
                // recorded; later lines of the same voucher do not overwrite it.
                if (voucherSet.Contains(m.VoucherId) && !result.ContainsKey((seed.Id, m.VoucherId)))
                    Record(seed.Id, m.VoucherId, qty > 0 && value > 0 ? value / qty : baseRate);
                ApplyMovement(ref qty, ref value, m.Category, m.IsInward, m.Quantity, m.Amount, m.Rate, baseRate);
            }
        }

        return result;
    }

    /// <summary>Voucher-time average cost per (item, voucher) for stock items.</summary>
    public static Task<Dictionary<(Guid StockItemId, Guid VoucherId), decimal>> GetCostRatesAtVouchersAsync(
        IApplicationDbContext db, Guid companyId,
        IReadOnlyCollection<StockItem> items, IReadOnlyCollection<Guid> voucherIds, CancellationToken cancellationToken)
        => GetCostRatesAtVouchersAsync(db, companyId, items.Select(StockCostSeed.From).ToList(), voucherIds, cancellationToken);

    /// <summary>
    /// Only purchases and inward manufacturing output set the last inward rate; returns, stock
    /// journals and material-in lines do not.
    /// </summary>
    private static bool IsRateSettingMovement(VoucherCategory category, bool isInward) =>
        category == VoucherCategory.Purchase
        || (category == VoucherCategory.ManufacturingJournal && isInward);
}
