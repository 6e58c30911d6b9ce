/*
 * Builds one conversion-matrix row for every stock item of a company, joining each item with its
 * saved add-on preference or, where there is none, with defaults taken from the item itself. The
 * handler runs three company-scoped queries (items, groups, preferences) and does the rest in
 * memory. An optional group filter is widened to the group's whole subtree by the recursive
 * GetDescendantGroupIds. Items without a saved type are classified by the keyword heuristic
 * GuessItemType, and rows come back sorted by item type, then by name.
 */
using BranoRel.Application.Features.AddOns.DailyTracking.Dtos;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.AddOns;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Queries;

/// <summary>
/// Conversion Matrix — returns ALL stock items (Raw Materials + Finished Goods) combined with
/// their AddOnItemPreference (or blank defaults for new items).
/// Optionally filtered by StockItemGroupId (that group and all of its descendant groups).
/// </summary>
public record GetItemConversionMatrixQuery(
    Guid  CompanyId,
    Guid? StockItemGroupId = null    // optional filter; null = all items
) : IRequest<List<ItemConversionMatrixItemDto>>, ICompanyScopedRequest;

public class GetItemConversionMatrixQueryHandler
    : IRequestHandler<GetItemConversionMatrixQuery, List<ItemConversionMatrixItemDto>>
{
    private readonly IApplicationDbContext _db;

    public GetItemConversionMatrixQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<List<ItemConversionMatrixItemDto>> Handle(
        GetItemConversionMatrixQuery request, CancellationToken cancellationToken)
    {
        // Fetch ALL stock items for the company
        var stockItems = await _db.StockItems
            .AsNoTracking()
            .Include(s => s.Unit)
            .Where(s => s.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        // All groups are loaded once and used twice: for looking up group names and for walking
        // the tree when a filter is given.
        var groups = await _db.StockItemGroups
            .AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        var groupMap = groups.ToDictionary(g => g.Id, g => g.Name);

        // If filtered by a specific group, include that group + all of its descendants
        HashSet<Guid>? targetGroupIds = null;
        // When no group filter is given, targetGroupIds stays null and every item is kept.
        if (request.StockItemGroupId.HasValue)
        {
            targetGroupIds = GetDescendantGroupIds(request.StockItemGroupId.Value, groups);
            // GetDescendantGroupIds returns only the children and deeper groups, so the chosen
            // group itself is added here.
            targetGroupIds.Add(request.StockItemGroupId.Value); // include parent itself
        }

        // Fetch all existing preferences for this company in one query
        var prefMap = (await _db.AddOnItemPreferences
            .AsNoTracking()
            .Where(p => p.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken))
            .ToDictionary(p => p.StockItemId);

        var rows = new List<ItemConversionMatrixItemDto>();

        foreach (var item in stockItems)
        {
            // Apply group filter
            if (targetGroupIds != null)
            {
                // Once a filter is active, items with no group are dropped.
                if (item.ItemGroupId == null || !targetGroupIds.Contains(item.ItemGroupId.Value))
                    continue;
            }

            // When there is no preference, pref stays null and each ?? below falls back to a
            // default.
            prefMap.TryGetValue(item.Id, out var pref);

            var groupName = item.ItemGroupId.HasValue && groupMap.TryGetValue(item.ItemGroupId.Value, out var gn)
                ? gn : null;

            // A saved type takes priority, and the name heuristic is used only when it is missing.
            var itemType = pref?.ItemType
                ?? GuessItemType(item.Name, groupName);

            var pcsInBox     = pref?.PcsInBox     ?? 0m;
            var packingType  = pref?.PackingType  ?? "";
            var bundleWeight = pref?.BundleWeight  ?? 0m;
            // The unit of measure falls back to the item's unit symbol and then to an empty
            // string.
            var uom          = pref?.Uom           ?? item.Unit?.Symbol ?? "";
            var pcsInKg      = pref?.PcsInKg       ?? 0m;
            // The product is used only when pref?.PcsInBundle is null, for example bundle weight
            // 25 times 40 pieces per kg gives 1000.
            var pcsInBundle  = pref?.PcsInBundle   ?? (bundleWeight * pcsInKg);
            // Pieces per bundle divided by pieces per box, to 2 places: 1200 / 24 gives 50.00 and
            // 100 / 3 gives 33.33. If either value is 0 or less, the result is 0 and no division
            // is done.
            var expectedBoxes = pcsInBox > 0 && pcsInBundle > 0
                ? Math.Round(pcsInBundle / pcsInBox, 2, MidpointRounding.AwayFromZero)
                : 0m;
            var minOrderLevel     = pref?.MinOrderLevel     ?? 0m;
            // With no saved rate, the item's purchase rate is used.
            var standardCostRate  = pref?.StandardCostRate  ?? item.PurchaseRate;

            rows.Add(new ItemConversionMatrixItemDto(
                item.Id,
                item.Name,
                item.ItemGroupId,
                groupName,
                itemType,
                pref?.IsFavourite ?? false,
                pcsInBox,
                packingType,
                bundleWeight,
                uom,
                pcsInKg,
                pcsInBundle,
                expectedBoxes,
                minOrderLevel,
                standardCostRate,
                pref?.DisplayOrder ?? 0));
        }

        // Items are ordered by the enum's underlying value of ItemType, then by name.
        return rows
            .OrderBy(r => r.ItemType)
            .ThenBy(r => r.ItemName)
            .ToList();
    }

    private static HashSet<Guid> GetDescendantGroupIds(
        Guid parentGroupId,
        List<Domain.Entities.Inventory.StockItemGroup> allGroups)
    {
        var result = new HashSet<Guid>();
        // Each child is added, then its own descendants through recursion, so the whole subtree is
        // collected depth-first.
        foreach (var child in allGroups.Where(g => g.ParentGroupId == parentGroupId))
        {
            result.Add(child.Id);
            foreach (var gc in GetDescendantGroupIds(child.Id, allGroups))
                result.Add(gc);
        }
        return result;
    }

    /// <summary>
    /// Heuristic: if stock item name or group name suggests raw material keywords use RawMaterial,
    /// otherwise finished-good keywords give FinishedGood; with no match the default is RawMaterial.
    /// </summary>
    private static AddOnItemType GuessItemType(string itemName, string? groupName)
    {
        // Lower-casing makes the substring checks case-insensitive; item and group names are
        // matched as one string.
        var combined = (itemName + " " + groupName ?? "").ToLowerInvariant();
        var rawKeywords = new[] { "raw", "lable", "label", "preform", "shrink", "cap", "glue",
                                   "packing", "box", "roll" };
        // Raw keywords are checked first, so a name that hits both lists, such as "water bottle
        // cap", becomes RawMaterial.
        foreach (var kw in rawKeywords)
            if (combined.Contains(kw)) return AddOnItemType.RawMaterial;

        var finishedKeywords = new[] { "aqua", "coral", "finish", "bottle", "jar", "water", "can",
                                        "drink", "soda" };
        foreach (var kw in finishedKeywords)
            if (combined.Contains(kw)) return AddOnItemType.FinishedGood;

        return AddOnItemType.RawMaterial; // default
    }
}
