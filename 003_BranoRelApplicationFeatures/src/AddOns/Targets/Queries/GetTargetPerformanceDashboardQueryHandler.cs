using System.Text.Json;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.Targets.Dtos;
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.Extensions.Caching.Memory;

namespace BranoRel.Application.Features.AddOns.Targets.Queries;

/// <summary>
/// "Target Performance": Item Category/Group Performance and Month Target v/s Actual in one call.
/// Actuals come from stock movements and the daily production/stock registers.
/// </summary>
public partial class GetTargetPerformanceDashboardQueryHandler
    : IRequestHandler<GetTargetPerformanceDashboardQuery, TargetPerformanceDashboardDto>
{
    private readonly IApplicationDbContext _db;
    // Instance-scoped (per handler), NOT a static field. The optional ctor arg lets callers without a
    // container pass a cache; otherwise a private one is created.
    private readonly IMemoryCache _cache;

    public GetTargetPerformanceDashboardQueryHandler(
        IApplicationDbContext db,
        IMemoryCache? cache = null)
    {
        _db = db;
        // Without a supplied cache, each handler instance gets its own cache, so nothing is shared
        // between instances.
        _cache = cache ?? new MemoryCache(new MemoryCacheOptions());
    }

    public partial Task<TargetPerformanceDashboardDto> Handle(
        GetTargetPerformanceDashboardQuery request, CancellationToken cancellationToken);

    // ---- helpers ----

    private static bool IsProductionMovement(VoucherCategory category, bool isInward) =>
        (category == VoucherCategory.ProductionSale && isInward)
        || (category == VoucherCategory.ProductionPurchase && isInward);

    /// <summary>
    /// Categories not listed move stock by 0.
    /// </summary>
    private static int StockMovementSign(VoucherCategory category, bool isInward) => category switch
    {
        VoucherCategory.Purchase              => +1,
        VoucherCategory.PurchaseReturn        => +1,
        VoucherCategory.StockAlignmentInward  => +1,
        VoucherCategory.SalesReturn           => +1,
        VoucherCategory.Sales                 => -1,
        VoucherCategory.Dispatch              => -1,
        VoucherCategory.StockAlignmentOutward => -1,
        VoucherCategory.Okta                  => -1,
        VoucherCategory.SalesOrder            => -1,
        VoucherCategory.ProductionSale        => isInward ? +1 : -1,
        VoucherCategory.ProductionPurchase    => isInward ? +1 : -1,
        _                                     => 0,
    };

    // Net sales qty per VoucherCategory: decreases for SalesReturn.
    // Sign: +qty for Sales/Okta; −qty for SalesReturn.
    private static decimal NetSalesQty(VoucherCategory category, decimal quantity) => category switch
    {
        VoucherCategory.Sales                 => quantity,
        VoucherCategory.Okta                  => quantity,
        VoucherCategory.SalesReturn           => -quantity,
        _                                     => 0m, // ignored moves
    };

    // Net sales value with the same set/sign convention as NetSalesQty. 
    private static decimal NetSalesValue(VoucherCategory category, decimal amount) => category switch
    {
        VoucherCategory.Sales                 => amount,
        VoucherCategory.Okta                  => amount,
        VoucherCategory.SalesReturn           => -amount,
        _                                     => 0m,
    };

    /// <summary>
    /// Returns false for null and when all three values are zero or negative. Expected GP is not
    /// considered.
    /// </summary>
    internal static bool HasAnyTargetValue(MonthlyTargetItem? i)
    {
        return i != null
            && (i.TargetSalesQuantity > 0m || i.TargetProductionQuantity > 0m || i.ExpectedSalesValue > 0m);
    }

    private static bool HasAnyAggregatedTargetValue(AggItem? i)
    {
        return i != null
            && (i.TargetSalesQuantity > 0m || i.TargetProductionQuantity > 0m || i.ExpectedSalesValue > 0m);
    }

    private sealed class AggItem
    {
        public Guid? StockItemId { get; init; }
        public Guid? StockItemGroupId { get; init; }
        public string ItemCategoryName { get; init; } = "";
        public decimal TargetSalesQuantity { get; set; }
        public decimal TargetProductionQuantity { get; set; }
        public decimal ExpectedSalesValue { get; set; }
        public decimal ExpectedGpAmount { get; set; }
        private decimal _lastPrice;
        /// <summary>
        /// Example: value 1050 over quantity 100 gives 10.50. Value 1000 over quantity 3 gives
        /// 333.33, rounded half away from zero.
        /// </summary>
        public decimal AvgSellingPrice => TargetSalesQuantity > 0m
            ? Math.Round(ExpectedSalesValue / TargetSalesQuantity, 2, MidpointRounding.AwayFromZero)
            : _lastPrice;     // no quantity: last recorded price
        public HashSet<Guid> SourceIds { get; } = new();      // target line ids behind this group
        public void Add(MonthlyTargetItem i)
        {
            // A line id added twice counts once here, but its amounts are still added again below.
            SourceIds.Add(i.Id);
            TargetSalesQuantity      += i.TargetSalesQuantity;
            TargetProductionQuantity += i.TargetProductionQuantity;
            ExpectedSalesValue       += i.ExpectedSalesValue;
            ExpectedGpAmount         += i.ExpectedGpAmount;
            // Only a positive price replaces the stored one, so the result is the last positive
            // price in the order lines are added. That order follows the months list.
            if (i.AvgSellingPrice > 0m) _lastPrice = i.AvgSellingPrice;
        }
    }

    private sealed class AggTarget
    {
        public decimal ExpectedLabourCost { get; private set; }
        public decimal ExpectedElectricityCost { get; private set; }
        public decimal ExpectedOtherExpenses { get; private set; }
        public decimal ExpectedGroupExpenses { get; private set; }
        public decimal? ActualLabourCost { get; private set; }
        public decimal? ActualElectricityCost { get; private set; }
        public decimal? ActualOtherExpenses { get; private set; }
        public decimal? ActualGroupExpenses { get; private set; }
        public string? CustomOverheadsJson { get; private set; }
        public List<AggItem> Items { get; } = new();

        // Merges several target months into one: costs are summed (a month without an actual counts its
        // expected figure), custom overheads are summed per name and target lines are merged.
        public static AggTarget? Build(IReadOnlyList<MonthlyTarget> months)
        {
            // An empty list yields null rather than an all-zero target.
            if (months.Count == 0) return null;

            var agg = new AggTarget();
            // Overhead names match without regard to case. The casing seen first is the one
            // written back to the JSON.
            var overheads = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            decimal actualLabour = 0m, actualElectricity = 0m, actualOther = 0m, actualGroup = 0m;
            var itemsByKey = new Dictionary<string, AggItem>();

            foreach (var month in months)
            {
                agg.ExpectedLabourCost      += month.ExpectedLabourCost;
                agg.ExpectedElectricityCost += month.ExpectedElectricityCost;
                agg.ExpectedOtherExpenses   += month.ExpectedOtherExpenses;
                agg.ExpectedGroupExpenses   += month.ExpectedGroupExpenses;

                // A month with no actual counts its expected figure. Example: labour actual 100 in
                // one month and null with expected 80 in another gives an actual of 180.
                actualLabour      += month.ActualLabourCost ?? month.ExpectedLabourCost;
                actualElectricity += month.ActualElectricityCost ?? month.ExpectedElectricityCost;
                actualOther       += month.ActualOtherExpenses ?? month.ExpectedOtherExpenses;
                actualGroup       += month.ActualGroupExpenses ?? month.ExpectedGroupExpenses;

                if (!string.IsNullOrWhiteSpace(month.CustomOverheadsJson))
                {
                    try
                    {
                        // Any parse failure, such as non-numeric values or a non-object root,
                        // drops that month's overheads only. Its other figures are still added.
                        var lines = JsonSerializer.Deserialize<Dictionary<string, decimal>>(month.CustomOverheadsJson);
                        if (lines != null)
                        {
                            foreach (var line in lines)
                                overheads[line.Key] = overheads.GetValueOrDefault(line.Key) + line.Value;
                        }
                    }
                    catch
                    {
                        // unreadable overheads are skipped
                    }
                }

                foreach (var item in month.Items)
                {
                    // One month keeps every line; several months merge by stock item, group or category name.
                    var key = months.Count == 1 ? item.Id.ToString()
                        : item.StockItemId.HasValue ? "I" + item.StockItemId
                        : item.StockItemGroupId.HasValue ? "G" + item.StockItemGroupId
                        : "N" + item.ItemCategoryName.Trim().ToLowerInvariant();
                    if (!itemsByKey.TryGetValue(key, out var aggItem))
                    {
                        aggItem = new AggItem
                        {
                            ItemCategoryName = item.ItemCategoryName,
                            StockItemId = item.StockItemId,
                            StockItemGroupId = item.StockItemGroupId,
                        };
                        itemsByKey[key] = aggItem;
                        // Items keep the order in which their key first appears across the months.
                        agg.Items.Add(aggItem);
                    }
                    aggItem.Add(item);
                }
            }

            // These are always set, never null, once at least one month exists, even if every
            // month lacked actuals.
            agg.ActualLabourCost      = actualLabour;
            agg.ActualElectricityCost = actualElectricity;
            agg.ActualOtherExpenses   = actualOther;
            agg.ActualGroupExpenses   = actualGroup;
            // With no readable overheads the JSON stays null rather than an empty object.
            if (overheads.Count > 0)
                agg.CustomOverheadsJson = JsonSerializer.Serialize(overheads);
            return agg;
        }
    }
}
