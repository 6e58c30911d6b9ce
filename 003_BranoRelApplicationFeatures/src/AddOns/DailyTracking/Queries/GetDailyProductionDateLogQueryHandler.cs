/*
 * Builds one day's production summary for a company. It loads the company's stock items, groups
 * and add-on preferences into memory and narrows the items to finished goods, optionally limited
 * to a group subtree and to favourites. It then joins that date's recorded production rows to
 * price each item. Group limiting walks parent links recursively through GetDescendantGroupIds.
 * The rows are sorted by item name and totalled for quantity and value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.DailyTracking.Dtos;
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Domain.Entities.Inventory;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Queries
{
    public class GetDailyProductionDateLogQueryHandler : IRequestHandler<GetDailyProductionDateLogQuery, DailyProductionDateSummaryDto>
    {
        private readonly IApplicationDbContext _db;

        public GetDailyProductionDateLogQueryHandler(IApplicationDbContext db)
        {
            _db = db;
        }

        public async Task<DailyProductionDateSummaryDto> Handle(GetDailyProductionDateLogQuery request, CancellationToken cancellationToken)
        {
            // Whole company lists are materialised so the name matching and the recursive group
            // walk run in memory rather than in the query.
            var allStockItems = await _db.StockItems.AsNoTracking().Where(s => s.CompanyId == request.CompanyId).ToListAsync(cancellationToken);
            var allGroups = await _db.StockItemGroups.AsNoTracking().Where(g => g.CompanyId == request.CompanyId).ToListAsync(cancellationToken);
            var groupNames = allGroups.ToDictionary(g => g.Id, g => g.Name);

            HashSet<Guid>? targetGroupIds = null;
            if (request.StockItemGroupId.HasValue)
            {
                targetGroupIds = GetDescendantGroupIds(request.StockItemGroupId.Value, allGroups);
                // The descendant set excludes the starting group, so the selected group itself is
                // added here.
                targetGroupIds.Add(request.StockItemGroupId.Value);
            }

            var prefs = await _db.AddOnItemPreferences.AsNoTracking().Where(p => p.CompanyId == request.CompanyId).ToListAsync(cancellationToken);
            // Keyed by stock item; ToDictionary throws if one item has two preference rows for the
            // company.
            var prefMap = prefs.ToDictionary(p => p.StockItemId, p => p);

            var filteredStockItems = allStockItems.Where(s =>
            {
                if (targetGroupIds != null)
                {
                    // Under a group filter, items with no group are always excluded.
                    if (!s.ItemGroupId.HasValue || !targetGroupIds.Contains(s.ItemGroupId.Value))
                        return false;
                }

                // A preference decides the item's kind outright, and the favourites filter only
                // applies here, so items without a preference pass even when OnlyFavourites is
                // set.
                if (prefMap.TryGetValue(s.Id, out var pref))
                {
                    if (request.OnlyFavourites && !pref.IsFavourite) return false;
                    return pref.ItemType == AddOnItemType.FinishedGood;
                }

                // Exclusion words are tested before inclusion words, so a name like "Water Bottle
                // Cap" is rejected despite containing "water".
                var loweredName = s.Name.ToLowerInvariant();
                if (loweredName.Contains("raw") || loweredName.Contains("label") || 
                    loweredName.Contains("lable") || loweredName.Contains("preform") || 
                    loweredName.Contains("shrink") || loweredName.Contains("cap") || 
                    loweredName.Contains("roll") || loweredName.Contains("glue")) 
                    return false;

                return loweredName.Contains("aqua") || loweredName.Contains("coral") || 
                       loweredName.Contains("water") || loweredName.Contains("bottle") || 
                       loweredName.Contains("can") || loweredName.Contains("jar") || 
                       loweredName.Contains("1000ml") || loweredName.Contains("500ml") || 
                       loweredName.Contains("300ml") || loweredName.Contains("200ml");
            }).ToList();

            // When nothing matches and no group filter was given, the first ten loaded items are
            // used without any keyword or preference check.
            if (filteredStockItems.Count == 0 && targetGroupIds == null)
            {
                filteredStockItems = allStockItems.Take(10).ToList();
            }

            var itemIds = filteredStockItems.Select(f => f.Id).ToHashSet();

            var existingProductions = await _db.AddOnDailyProductions.AsNoTracking()
                .Where(p => p.CompanyId == request.CompanyId 
                            && p.Date == request.Date
                            && itemIds.Contains(p.StockItemId))
                .ToListAsync(cancellationToken);

            // Throws if an item has more than one production row for the same company and date.
            var productionMap = existingProductions.ToDictionary(p => p.StockItemId);

            var itemDtos = new List<DailyProductionDateItemDto>();

            foreach (var item in filteredStockItems)
            {
                prefMap.TryGetValue(item.Id, out var pref);

                bool isFav = pref?.IsFavourite ?? false;
                // Null when the item has no group or its group is not among the company's loaded
                // groups.
                string groupName = item.ItemGroupId.HasValue && groupNames.TryGetValue(item.ItemGroupId.Value, out var name) ? name : null;

                // Items with no production row for the date still appear, with zero quantity, null
                // notes and zero value.
                decimal quantityProduced = 0;
                string notes = null;

                if (productionMap.TryGetValue(item.Id, out var existing))
                {
                    quantityProduced = existing.QuantityProduced;
                    notes = existing.Notes;
                }

                // The preference's standard cost wins if positive, then the purchase rate if
                // positive, else the sales rate; for example, costs of 0 and 0 with a sales rate
                // of 12.5 give 12.5.
                decimal memberCost = (pref != null && pref.StandardCostRate > 0)
                    ? pref.StandardCostRate
                    : (item.PurchaseRate > 0 ? item.PurchaseRate : item.SalesRate);

                // Rounded per item to two places with midpoints away from zero, e.g. 3 × 0.335 =
                // 1.005 becomes 1.01.
                decimal productionValue = System.Math.Round(quantityProduced * memberCost, 2, System.MidpointRounding.AwayFromZero);

                itemDtos.Add(new DailyProductionDateItemDto(
                    item.Id,
                    item.Name,
                    item.ItemGroupId,
                    groupName,
                    isFav,
                    quantityProduced,
                    memberCost,
                    productionValue,
                    notes
                ));
            }

            decimal totalQty = itemDtos.Sum(i => i.QuantityProduced);
            // The total adds the already rounded item values, so it can differ from rounding the
            // unrounded sum.
            decimal totalVal = itemDtos.Sum(i => i.ProductionValue);

            return new DailyProductionDateSummaryDto(
                request.Date,
                request.CompanyId,
                request.StockItemGroupId,
                itemDtos.OrderBy(i => i.ItemName).ToList(),
                totalQty,
                totalVal
            );
        }

        /// <summary>
        /// Depth-first: each level rescans the whole group list for direct children and merges
        /// their descendants, returning every group below the parent but not the parent itself.
        /// </summary>
        private static HashSet<Guid> GetDescendantGroupIds(Guid parentGroupId, List<StockItemGroup> allGroups)
        {
            var result = new HashSet<Guid>();
            var children = allGroups.Where(g => g.ParentGroupId == parentGroupId).Select(g => g.Id).ToList();
            foreach (var childId in children)
            {
                result.Add(childId);
                foreach (var desc in GetDescendantGroupIds(childId, allGroups))
                    result.Add(desc);
            }
            return result;
        }
    }
}
