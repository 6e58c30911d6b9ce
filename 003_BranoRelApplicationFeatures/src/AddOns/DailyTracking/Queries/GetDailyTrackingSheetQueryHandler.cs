/*
 * Builds one company's daily stock sheet for a date. It loads stock items, groups, preferences,
 * posted purchase and sales voucher lines, and saved daily stock records, and turns each into an
 * in-memory lookup. Each item is then visited once: it is filtered by group subtree and
 * favourites, its packing fields and average rate are resolved through fallbacks, its stock value,
 * boxes and order action are computed, and the row goes into one of three lists by item type. The
 * lists are sorted by description and returned with their summed totals.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.DailyTracking.Dtos;
using BranoRel.Domain.Entities.AddOns;
using Microsoft.EntityFrameworkCore;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using MediatR;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Queries;

public class GetDailyTrackingSheetQueryHandler : IRequestHandler<GetDailyTrackingSheetQuery, DailyStockSheetDto>
{
    private readonly IApplicationDbContext _db;

    public GetDailyTrackingSheetQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<DailyStockSheetDto> Handle(GetDailyTrackingSheetQuery request, CancellationToken cancellationToken)
    {
        // With no date supplied, BusinessClock.Today is used; this date selects the saved records
        // read as today's and bounds the earlier records used for rate fallback.
        var asOnDate = request.AsOnDate ?? BusinessClock.Today;

        var allItems = await _db.StockItems.AsNoTracking()
            .Include(s => s.Unit)
            .Where(s => s.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        // Build group map including parents for classification
        var allGroups = await _db.StockItemGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);
        // groupMap gives an item's direct group name; groupById below is used to walk parent
        // links.
        var groupMap = allGroups.ToDictionary(g => g.Id, g => g.Name);
        var groupById = allGroups.ToDictionary(g => g.Id);

        // Build root group name lookup (resolves child groups to their root ancestor)
        var rootGroupNames = new Dictionary<Guid, string>();
        // For each group, parent links are followed to the top ancestor and that ancestor's name
        // is recorded, e.g. a "Bottles" group under "Aqua Foods" maps to "Aqua Foods"; a top-level
        // group maps to its own name.
        foreach (var g in allGroups)
        {
            var root = g;
            // A parent ID not among this company's loaded groups ends the walk at the current
            // group.
            while (root.ParentGroupId is not null && groupById.TryGetValue(root.ParentGroupId.Value, out var parent))
                root = parent;
            rootGroupNames[g.Id] = root.Name;
        }

        // If specific group requested, get all descendant group IDs
        HashSet<Guid>? filteredGroupIds = null;
        if (request.StockItemGroupId.HasValue)
        {
            // The descendant set leaves out the requested group itself, so it is added next; items
            // in that group or any nested group pass the filter.
            filteredGroupIds = GetDescendantGroupIds(request.StockItemGroupId.Value, allGroups);
            filteredGroupIds.Add(request.StockItemGroupId.Value);
        }

        // Load all preferences
        var prefs = await _db.AddOnItemPreferences.AsNoTracking()
            .Where(p => p.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);
        // Keyed by stock item; ToDictionary throws if two preferences share the same stock item.
        var prefLookup = prefs.ToDictionary(p => p.StockItemId);

        // Latest inward rate per item from purchase and sales vouchers
        var allVouchers = await _db.Vouchers.AsNoTracking()
            .Include(v => v.VoucherType)
            .Include(v => v.ItemLines)
            .Where(v => v.CompanyId == request.CompanyId && v.Status == Domain.Enums.VoucherStatus.Posted && (v.VoucherType.Category == Domain.Enums.VoucherCategory.Purchase || v.VoucherType.Category == Domain.Enums.VoucherCategory.Sales))
            .SelectMany(v => v.ItemLines.Where(il => il.IsInward && il.Rate > 0).Select(il => new { il.StockItemId, v.VoucherDate, il.Rate }))
            .GroupBy(x => x.StockItemId)
            .Select(g => g.OrderByDescending(x => x.VoucherDate).First())
            .ToListAsync(cancellationToken);
        // The query above keeps, per item, the line with the latest voucher date among inward,
        // positive-rate lines on posted purchase or sales vouchers, giving one rate per item.
        var purchaseRateLookup = allVouchers.ToDictionary(x => x.StockItemId, x => x.Rate);

        // Load saved daily stocks
        var savedStocks = await _db.AddOnDailyStocks.AsNoTracking()
            .Where(d => d.CompanyId == request.CompanyId && d.Date == asOnDate)
            .ToListAsync(cancellationToken);
        // Only records dated exactly asOnDate count as today's saved values.
        var savedLookup = savedStocks.ToDictionary(d => d.StockItemId);

        // Get the latest earlier avgRate for items without today's save
        var prevStocks = await _db.AddOnDailyStocks.AsNoTracking()
            .Where(d => d.CompanyId == request.CompanyId && d.Date < asOnDate)
            .GroupBy(d => d.StockItemId)
            .Select(g => g.OrderByDescending(x => x.Date).First())
            .ToListAsync(cancellationToken);
        // Holds each item's most recent record before asOnDate; it is used only when the item has
        // no record on asOnDate.
        var prevLookup = prevStocks.ToDictionary(d => d.StockItemId);

        var raws = new List<DailyStockRowDto>();
        var aquaFoods = new List<DailyStockRowDto>();
        var consumables = new List<DailyStockRowDto>();

        foreach (var item in allItems)
        {
            // Filter by group
            if (filteredGroupIds is not null)
            {
                // While a group filter is active, items with no group are dropped.
                if (item.ItemGroupId is null || !filteredGroupIds.Contains(item.ItemGroupId.Value))
                    continue;
            }

            // Items without a preference are treated as not favourite and take the defaults below.
            prefLookup.TryGetValue(item.Id, out var pref);
            var isFav = pref?.IsFavourite ?? false;

            if (request.OnlyFavourites && !isFav) continue;

            var groupName = item.ItemGroupId.HasValue && groupMap.TryGetValue(item.ItemGroupId.Value, out var gn) ? gn : null;
            var rootGroupName = item.ItemGroupId.HasValue && rootGroupNames.TryGetValue(item.ItemGroupId.Value, out var rn) ? rn : null;
            // A stored item type wins; otherwise the type is guessed from item, group and root
            // group names.
            var itemType = pref?.ItemType ?? GuessItemType(item.Name, groupName, rootGroupName);
            var pcsInBox = pref?.PcsInBox ?? 0m;
            var packingType = pref?.PackingType ?? "";
            var bundleWeight = pref?.BundleWeight ?? 0m;
            var uom = pref?.Uom ?? item.Unit?.Symbol ?? "";
            var pcsInKg = pref?.PcsInKg ?? 0m;
            // Without a stored pieces-per-bundle, it is derived as bundle weight × pieces per kg,
            // e.g. 2 × 12 = 24.
            var pcsInBundle = pref?.PcsInBundle ?? (bundleWeight * pcsInKg);
            // Boxes per bundle is pieces per bundle ÷ pieces per box, rounded to 2 places away
            // from zero, e.g. 24 ÷ 10 = 2.4; it is zero if either value is zero.
            var boxInBundle = pcsInBox > 0 && pcsInBundle > 0 ? System.Math.Round(pcsInBundle / pcsInBox, 2, MidpointRounding.AwayFromZero) : 0m;
            var minOrderLevel = pref?.MinOrderLevel ?? 0m;

            // Avg Rate: preference standard cost, then latest inward voucher rate, then purchase rate, then sales rate
            decimal avgRate;
            // This is only the starting rate: a positive AvgRate on today's saved record, or
            // failing that on the latest earlier record, replaces it below.
            if (pref is not null && pref.StandardCostRate > 0)
                avgRate = pref.StandardCostRate;
            else if (purchaseRateLookup.TryGetValue(item.Id, out var queueRate) && queueRate > 0)
                avgRate = queueRate;
            else if (item.PurchaseRate > 0)
                avgRate = item.PurchaseRate;
            else
                avgRate = item.SalesRate;

            // Daily stock
            decimal stockQty = 0m, orderedQty = 0m;
            string? distComment = null;
            // Today's record supplies quantities and notes. Without one, both quantities stay zero
            // and only the earlier record's positive rate is taken.
            if (savedLookup.TryGetValue(item.Id, out var saved))
            {
                stockQty = saved.StockQuantity;
                orderedQty = saved.OrderedQuantity;
                if (saved.AvgRate > 0)
                    avgRate = saved.AvgRate;
                distComment = saved.Notes;
            }
            else if (prevLookup.TryGetValue(item.Id, out var prev) && prev.AvgRate > 0)
            {
                avgRate = prev.AvgRate;
            }

            // Today's Stock value = Stock × Avg Rate (no markup)
            var totalStockValue = System.Math.Round(stockQty * avgRate, 2, MidpointRounding.AwayFromZero);

            // Boxes = stock × (pcsInBundle / pcsInBox)
            var boxes = pcsInBox > 0
                ? System.Math.Round(stockQty * (pcsInBundle > 0 ? pcsInBundle / pcsInBox : 1), 2, MidpointRounding.AwayFromZero)
                : 0m;

            // "Order" needs a positive minimum and stock below it, e.g. minimum 50 and stock 30;
            // with no minimum set the row always reads "Okay".
            var action = minOrderLevel > 0 && stockQty < minOrderLevel ? "Order" : "Okay";

            // Stock value is stock × avg rate rounded to 2 places, e.g. 30 × 12.5 = 375. Boxes is
            // stock × the bundle-to-box ratio, e.g. 30 × 2.4 = 72. Without pieces per bundle the
            // ratio is 1, and boxes is zero when pieces per box is zero.
            var row = new DailyStockRowDto(
                item.Id, item.Name, item.ItemGroupId, groupName, isFav,
                itemType, pcsInBox, packingType, bundleWeight, uom, pcsInKg,
                pcsInBundle, boxInBundle, stockQty, avgRate, totalStockValue,
                minOrderLevel, boxes, action, orderedQty, distComment);

            // Any type other than RawMaterial or FinishedGood goes to the consumables list.
            if (itemType == AddOnItemType.RawMaterial)
                raws.Add(row);
            else if (itemType == AddOnItemType.FinishedGood)
                aquaFoods.Add(row);
            else
                consumables.Add(row);
        }

        var rawTotal = raws.Sum(r => r.MaterialStockValue);
        var aquaTotal = aquaFoods.Sum(r => r.MaterialStockValue);
        // The grand total also adds the consumables list, which has no separate total of its own.
        var grandTotal = rawTotal + aquaTotal + consumables.Sum(r => r.MaterialStockValue);

        // The last two arguments sum today's stock quantity for the raw and finished lists only.
        return new DailyStockSheetDto(
            asOnDate, request.CompanyId, request.StockItemGroupId,
            raws.OrderBy(r => r.ItemDescription).ToList(),
            aquaFoods.OrderBy(r => r.ItemDescription).ToList(),
            consumables.OrderBy(r => r.ItemDescription).ToList(),
            rawTotal, aquaTotal, grandTotal,
            raws.Sum(r => r.TodaysStock), aquaFoods.Sum(r => r.TodaysStock));
    }

    /// <summary>
    /// Recursively collects every group below the given one, depth first, excluding the given group
    /// itself; a group with no children yields an empty set. Each level rescans the whole group
    /// list.
    /// </summary>
    private static HashSet<Guid> GetDescendantGroupIds(Guid parentGroupId, List<StockItemGroup> allGroups)
    {
        var result = new HashSet<Guid>();
        foreach (var child in allGroups.Where(g => g.ParentGroupId == parentGroupId).Select(g => g.Id).ToList())
        {
            result.Add(child);
            foreach (var desc in GetDescendantGroupIds(child, allGroups))
                result.Add(desc);
        }
        return result;
    }

    /// <summary>
    /// Rules are checked in order and the first match wins, using lowercase invariant substring
    /// matching on the root group name, then the group name, then the item name. For example, root
    /// "Aqua Foods" with item "Empty 20 Ltr Jar" gives RawMaterial. When nothing matches, the
    /// result is RawMaterial.
    /// </summary>
    private static AddOnItemType GuessItemType(string itemName, string? groupName, string? rootGroupName)
    {
        var rootLower = (rootGroupName ?? "").ToLowerInvariant();
        var groupLower = (groupName ?? "").ToLowerInvariant();
        var nameLower = itemName.ToLowerInvariant();

        // Check root group name first (highest priority)
        if (rootLower.Contains("raw") || rootLower.Contains("material") || rootLower.Contains("input"))
            return AddOnItemType.RawMaterial;

        // Under a finished-goods-like root, empty containers and handles still count as raw
        // material.
        if (rootLower.Contains("aqua") || rootLower.Contains("food") || rootLower.Contains("finish"))
        {
            if (groupLower.Contains("empty") || nameLower.Contains("empty") || nameLower.Contains("handle"))
                return AddOnItemType.RawMaterial;
            return AddOnItemType.FinishedGood;
        }

        // Check group name
        if (groupLower.Contains("preform") || groupLower.Contains("lable") || groupLower.Contains("label")
            || groupLower.Contains("shrink") || groupLower.Contains("handle") || groupLower.Contains("cap")
            || groupLower.Contains("glue") || groupLower.Contains("scrap") || groupLower.Contains("waste"))
            return AddOnItemType.RawMaterial;

        // Container-like group names mean finished goods unless the item name marks an empty
        // container or a handle.
        if (groupLower.Contains("5ltr") || groupLower.Contains("20ltr") || groupLower.Contains("gallon")
            || groupLower.Contains("can") || groupLower.Contains("filling") || groupLower.Contains("premium pet")
            || groupLower.Contains("bottle") || groupLower.Contains("aqua"))
        {
            // Empty bottles/cans are raw materials; filled bottles/finished goods are AquaFood
            if (nameLower.Contains("empty") || nameLower.Contains("handle"))
                return AddOnItemType.RawMaterial;
            return AddOnItemType.FinishedGood;
        }

        // Check item name
        if (nameLower.Contains("preform") || nameLower.Contains("lable") || nameLower.Contains("label")
            || nameLower.Contains("shrink") || nameLower.Contains("handle") || nameLower.Contains("glue")
            || nameLower.Contains("empty") || nameLower.Contains("cap"))
            return AddOnItemType.RawMaterial;

        // Item-name checks run only after no root or group rule has matched.
        if (nameLower.Contains("aquajaal") || nameLower.Contains("coral") || nameLower.Contains("filling")
            || nameLower.Contains("1000ml") || nameLower.Contains("500ml") || nameLower.Contains("300ml")
            || nameLower.Contains("200ml") || nameLower.Contains("2000ml") || nameLower.Contains("2 ltr")
            || nameLower.Contains("5 ltr") || nameLower.Contains("20 ltr"))
            return AddOnItemType.FinishedGood;

        return AddOnItemType.RawMaterial; // Default to raw material
    }
}
