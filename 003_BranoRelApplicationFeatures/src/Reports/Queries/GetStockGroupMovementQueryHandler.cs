/*
 * Builds a stock-group movement report for one company. It sums each stock item's inward and
 * outward quantity and value for the period, then rolls those sums up a tree of item groups. Items
 * come first, optionally limited to a group and its subgroups. Posted vouchers up to the end date
 * are then loaded, optionally limited to those touching a ledger or an account group's ledgers.
 * Their item lines are grouped per item and kept only inside the period. Items with movement are
 * hung under their group's root-to-leaf chain, and a recursive builder totals each node. Items
 * with no group go to a separate row, and the grand totals come last.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetStockGroupMovementQueryHandler
    : IRequestHandler<GetStockGroupMovementQuery, StockGroupMovementDto>
{
    private readonly IApplicationDbContext _db;

    public GetStockGroupMovementQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<StockGroupMovementDto> Handle(
        GetStockGroupMovementQuery request,
        CancellationToken cancellationToken)
    {
        // 1. Load all stock item groups for hierarchy resolution (also pre-populates tree so filtered sub-group items are not orphaned).
        var allGroups = await _db.StockItemGroups
            .AsNoTracking()
            .Include(g => g.ParentGroup)
            .Where(g => g.CompanyId == request.CompanyId && g.IsActive)
            .ToListAsync(cancellationToken);

        // 2. Load stock items for this company (with group + unit navigation).
        var itemsQuery = _db.StockItems
            .AsNoTracking()
            .Include(s => s.Unit)
            .Include(s => s.ItemGroup)
            .Where(s => s.CompanyId == request.CompanyId);

        // 2a. Apply optional group filter.
        if (request.StockGroupId.HasValue)
        {
            // The group id set holds the chosen group and every descendant found among the active
            // groups loaded above, so inactive subgroups and their children are not reached.
            var targetGroupIds = GetStockGroupAndDescendants(allGroups, request.StockGroupId.Value);
            // Items with no group never pass this filter once a group is requested.
            itemsQuery = itemsQuery
                .Where(s => s.ItemGroupId.HasValue && targetGroupIds.Contains(s.ItemGroupId.Value));
        }

        var allItems = await itemsQuery.ToListAsync(cancellationToken);
        var itemIds = allItems.Select(i => i.Id).ToList();

        // 3a. Resolve optional ledger/account-group voucher ledger filter.
        HashSet<Guid>? targetLedgerIds = null;
        // A specific ledger takes precedence over an account group when both are supplied.
        if (request.LedgerId.HasValue)
        {
            // A single ledger is matched exactly, with no expansion.
            targetLedgerIds = [request.LedgerId.Value];
        }
        else if (request.AccountGroupId.HasValue)
        {
            var allAccountGroups = await _db.AccountGroups
                .AsNoTracking()
                .Where(g => g.CompanyId == request.CompanyId)
                .ToListAsync(cancellationToken);
            // Expands to the account group plus all its descendants, so ledgers in subgroups also
            // qualify.
            var groupIdsToMatch = GetAccountGroupAndDescendants(allAccountGroups, request.AccountGroupId.Value);

            targetLedgerIds = (await _db.Ledgers
                .AsNoTracking()
                .Where(l => l.CompanyId == request.CompanyId && groupIdsToMatch.Contains(l.AccountGroupId))
                .Select(l => l.Id)
                .ToListAsync(cancellationToken)).ToHashSet();
        }

        // 3b. Load all movement records for items up to the end date.
        var voucherQuery = _db.Vouchers
            .AsNoTracking()
            .Include(v => v.VoucherType)
            .Where(v => v.CompanyId == request.CompanyId
                        && v.Status == VoucherStatus.Posted
                        && v.VoucherDate <= request.ToDate);

        if (targetLedgerIds is not null)
        {
            // A voucher passes if any one of its ledger lines hits a target ledger; all of its
            // item lines then count toward the report, not only those tied to that ledger.
            voucherQuery = voucherQuery
                .Where(v => v.Lines.Any(l => targetLedgerIds.Contains(l.LedgerId)));
        }

        // Flattens each voucher's item lines into rows carrying the voucher date and category,
        // limited to the items loaded above.
        var movementProjected = await voucherQuery
            .SelectMany(v => v.ItemLines
                .Where(il => itemIds.Contains(il.StockItemId))
                .Select(il => new
                {
                    il.StockItemId,
                    v.VoucherDate,
                    v.VoucherType.Category,
                    il.Quantity,
                    il.Rate,
                    il.Amount,
                    il.IsInward
                }))
            .ToListAsync(cancellationToken);

        // Grouping happens in memory after the query so each item can look up its own rows in one
        // step.
        var movementByItem = movementProjected
            .GroupBy(m => m.StockItemId)
            .ToDictionary(
                g => g.Key,
                g => g.ToList());

        // 4. Build per-item DTOs.
        var itemLineDtos = new Dictionary<Guid, StockGroupMovementItemLineDto>();
        foreach (var item in allItems)
        {
            // Items with no voucher rows get an empty list and end up with zero totals.
            var rows = movementByItem.GetValueOrDefault(item.Id) ?? [];

            // Rows dated before FromDate are dropped here in memory; only rows inside
            // FromDate..ToDate feed the totals.
            var movementRows = rows.Where(m =>
                    m.VoucherDate >= request.FromDate &&
                    m.VoucherDate <= request.ToDate)
                .ToList();

            // Whether a row counts as inward or outward, and for how much, is decided by the
            // shared helpers from the voucher category and the line's IsInward flag.
            var inwardQty   = movementRows.Sum(m => GetStockMovementQueryHandler.GetInwardQuantity(m.Category, m.IsInward, m.Quantity));
            var inwardValue = movementRows.Sum(m => GetStockMovementQueryHandler.GetInwardAmount(m.Category, m.IsInward, m.Amount, m.Quantity, m.Rate));
            var outwardQty   = movementRows.Sum(m => GetStockMovementQueryHandler.GetOutwardQuantity(m.Category, m.IsInward, m.Quantity));
            var outwardValue = movementRows.Sum(m => GetStockMovementQueryHandler.GetOutwardAmount(m.Category, m.IsInward, m.Amount, m.Quantity, m.Rate));

            // Items with no movement in the period get no DTO, so they never appear in the tree or
            // in the ungrouped row.
            if (inwardQty == 0 && inwardValue == 0 && outwardQty == 0 && outwardValue == 0) continue;

            // The rate is the average value per unit, e.g. 250 / 10 = 25.00. A zero quantity gives
            // a rate of 0 even if the value is nonzero.
            var rateIn  = inwardQty  > 0 ? inwardValue  / inwardQty  : 0m;
            var rateOut = outwardQty > 0 ? outwardValue / outwardQty : 0m;

            itemLineDtos[item.Id] = new StockGroupMovementItemLineDto(
                item.Id, item.Name, item.Unit?.Symbol,
                inwardQty,  Math.Round(rateIn,  2, MidpointRounding.AwayFromZero), Math.Round(inwardValue,  2, MidpointRounding.AwayFromZero),
                outwardQty, Math.Round(rateOut, 2, MidpointRounding.AwayFromZero), Math.Round(outwardValue, 2, MidpointRounding.AwayFromZero));
        }

        // 5. Add item groups that were not loaded with the active groups.
        foreach (var item in allItems)
        {
            // An item whose group is missing from the active list, for example an inactive one,
            // has that group added from its navigation. The Any check stops a second item in the
            // same group from adding it twice, which would break the ToDictionary below.
            if (item.ItemGroupId.HasValue && item.ItemGroup is not null &&
                !allGroups.Any(g => g.Id == item.ItemGroupId.Value))
            {
                allGroups.Add(item.ItemGroup);
            }
        }

        // 6. Build tree structure: only include groups that contain movement items.
        var groupById = allGroups.ToDictionary(g => g.Id);
        // Duplicate names, compared case-insensitively, collapse to the first group with that
        // name.
        var groupByName = allGroups
            .GroupBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var treeChildren = new Dictionary<Guid, List<Guid>>();
        var treeItems = new Dictionary<Guid, List<StockGroupMovementItemLineDto>>();
        var rootGroupIds = new HashSet<Guid>();

        // Looks up the item's group by id, then by case-insensitive name, and finally falls back
        // to the loaded navigation object. It returns null only when the item has no group at all.
        StockItemGroup? ResolveGroupForItem(StockItem item)
        {
            if (item.ItemGroupId.HasValue && groupById.TryGetValue(item.ItemGroupId.Value, out var byId))
                return byId;

            if (!string.IsNullOrWhiteSpace(item.ItemGroup?.Name) &&
                groupByName.TryGetValue(item.ItemGroup.Name, out var byName))
                return byName;

            return item.ItemGroup;
        }

        // Walks parent ids upward through groupById and returns the chain from root to leaf. For
        // leaf C with parent B under root A, it returns [A, B, C].
        List<StockItemGroup> GetGroupChainRootToLeaf(StockItemGroup leaf)
        {
            var chain = new List<StockItemGroup>();
            var seen = new HashSet<Guid>();
            StockItemGroup? current = leaf;

            // The seen set ends the walk if a parent link points back to a group already visited.
            while (current is not null && !seen.Contains(current.Id))
            {
                seen.Add(current.Id);
                chain.Add(current);
                // Registers a group that was resolved only through navigation, so BuildNode's
                // groupById lookup finds it later.
                if (!groupById.ContainsKey(current.Id))
                    groupById[current.Id] = current;

                if (!current.ParentGroupId.HasValue) break;
                // A parent id that is not in groupById ends the walk, so the topmost group found
                // becomes that item's root.
                if (!groupById.TryGetValue(current.ParentGroupId.Value, out current)) break;
            }

            chain.Reverse();
            return chain;
        }

        foreach (var item in allItems.Where(i => itemLineDtos.ContainsKey(i.Id)))
        {
            var group = ResolveGroupForItem(item);
            if (group is null) continue;

            var chain = GetGroupChainRootToLeaf(group);
            // A non-null group always yields at least itself, so this guard does not normally
            // trigger.
            if (chain.Count == 0) continue;

            rootGroupIds.Add(chain[0].Id);
            for (var i = 0; i < chain.Count - 1; i++)
            {
                var parentId = chain[i].Id;
                var childId  = chain[i + 1].Id;

                if (!treeChildren.TryGetValue(parentId, out var childList))
                {
                    childList = [];
                    treeChildren[parentId] = childList;
                }
                // Several items share the same path, so a child id is added only once per parent.
                if (!childList.Contains(childId))
                    childList.Add(childId);
            }

            var leafId = chain[^1].Id;
            if (!treeItems.TryGetValue(leafId, out var items))
            {
                items = [];
                treeItems[leafId] = items;
            }

            items.Add(itemLineDtos[item.Id]);
        }

        // Any item with movement that was not placed under a leaf group is treated as ungrouped.
        var assignedItemIds = treeItems.Values
            .SelectMany(x => x)
            .Select(x => x.StockItemId)
            .ToHashSet();

        var ungroupedItems = allItems
            .Where(i => itemLineDtos.ContainsKey(i.Id) && !assignedItemIds.Contains(i.Id))
            .Select(i => itemLineDtos[i.Id])
            .ToList();

        // 7. Recursive node builder.
        StockGroupMovementLineDto BuildNode(Guid groupId)
        {
            // Totals are recursive: a node sums its own items plus every child node's already
            // rolled-up totals.
            var group = groupById[groupId];
            var childNodes = (treeChildren.GetValueOrDefault(groupId) ?? [])
                .Select(BuildNode)
                .OrderBy(d => d.StockGroupName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var directItems = (treeItems.GetValueOrDefault(groupId) ?? [])
                .OrderBy(i => i.ItemName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // These sums use the item values that were already rounded to 2 places, so group
            // totals add rounded figures.
            var inwardQty   = directItems.Sum(i => i.InwardQty)   + childNodes.Sum(d => d.InwardQty);
            var inwardValue = directItems.Sum(i => i.InwardValue)  + childNodes.Sum(d => d.InwardValue);
            var outwardQty  = directItems.Sum(i => i.OutwardQty)  + childNodes.Sum(d => d.OutwardQty);
            var outwardValue= directItems.Sum(i => i.OutwardValue) + childNodes.Sum(d => d.OutwardValue);
            var itemCount   = directItems.Count + childNodes.Sum(d => d.ItemCount);
            var unitSymbols = directItems.Select(i => i.UnitSymbol)
                .Concat(childNodes.Select(d => d.UnitSymbol))
                .Distinct()
                .ToList();
            // A node shows a unit only when all its items and child nodes share exactly one
            // symbol. A mix such as kg and pcs gives null.
            string? unitSymbol = unitSymbols.Count == 1 ? unitSymbols[0] : null;

            return new StockGroupMovementLineDto(
                group.Id, group.Name, group.ParentGroupId, unitSymbol,
                itemCount,
                inwardQty,
                inwardQty > 0 ? Math.Round(inwardValue / inwardQty, 2, MidpointRounding.AwayFromZero) : 0m,
                Math.Round(inwardValue, 2, MidpointRounding.AwayFromZero),
                outwardQty,
                outwardQty > 0 ? Math.Round(outwardValue / outwardQty, 2, MidpointRounding.AwayFromZero) : 0m,
                Math.Round(outwardValue, 2, MidpointRounding.AwayFromZero),
                childNodes,
                directItems);
        }

        // Root nodes whose quantities and values are all zero or negative are dropped.
        var lines = rootGroupIds
            .Select(BuildNode)
            .Where(d => d.InwardQty > 0 || d.OutwardQty > 0 || d.InwardValue > 0 || d.OutwardValue > 0)
            .OrderBy(d => d.StockGroupName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // 7b. Ungrouped bucket for items without a resolvable group.
        if (ungroupedItems.Count > 0)
        {
            var ugInwardQty   = ungroupedItems.Sum(i => i.InwardQty);
            var ugInwardValue = ungroupedItems.Sum(i => i.InwardValue);
            var ugOutwardQty  = ungroupedItems.Sum(i => i.OutwardQty);
            var ugOutwardValue= ungroupedItems.Sum(i => i.OutwardValue);
            // The ungrouped row has a null group id and is appended after the sorted groups, so it
            // always comes last.
            lines.Add(new StockGroupMovementLineDto(
                null, "(Ungrouped)", null,
                ungroupedItems.Select(i => i.UnitSymbol).Distinct().Count() == 1
                    ? ungroupedItems[0].UnitSymbol : null,
                ungroupedItems.Count,
                ugInwardQty,
                ugInwardQty > 0 ? Math.Round(ugInwardValue / ugInwardQty, 2, MidpointRounding.AwayFromZero) : 0m,
                Math.Round(ugInwardValue, 2, MidpointRounding.AwayFromZero),
                ugOutwardQty,
                ugOutwardQty > 0 ? Math.Round(ugOutwardValue / ugOutwardQty, 2, MidpointRounding.AwayFromZero) : 0m,
                Math.Round(ugOutwardValue, 2, MidpointRounding.AwayFromZero),
                [],
                ungroupedItems.OrderBy(i => i.ItemName, StringComparer.OrdinalIgnoreCase).ToList()));
        }

        // 8. Grand totals.
        bool allUnitsMatch = lines.Count > 0 &&
                             lines.All(l => l.UnitSymbol is not null && l.UnitSymbol == lines[0].UnitSymbol);
        // With mixed units, for example one line in kg and one in pcs, the quantity is 0 and so
        // the rate is 0. Values are always summed.
        var grandTotalInwardQty  = allUnitsMatch ? lines.Sum(l => l.InwardQty)  : 0m;
        var grandTotalInwardValue = lines.Sum(l => l.InwardValue);
        var grandTotalRateIn = grandTotalInwardQty > 0
            ? Math.Round(grandTotalInwardValue / grandTotalInwardQty, 2, MidpointRounding.AwayFromZero)
            : 0m;

        var grandTotalOutwardQty  = allUnitsMatch ? lines.Sum(l => l.OutwardQty)  : 0m;
        var grandTotalOutwardValue = lines.Sum(l => l.OutwardValue);
        var grandTotalRateOut = grandTotalOutwardQty > 0
            ? Math.Round(grandTotalOutwardValue / grandTotalOutwardQty, 2, MidpointRounding.AwayFromZero)
            : 0m;

        return new StockGroupMovementDto(
            request.FromDate, request.ToDate,
            lines,
            grandTotalInwardQty, grandTotalRateIn, grandTotalInwardValue,
            grandTotalOutwardQty, grandTotalRateOut, grandTotalOutwardValue);
    }

    /// <summary>
    /// Breadth-first search over parent links. The result always contains the root id, even if no
    /// group has that id. Because result.Add returns false for ids already seen, repeated or cyclic
    /// links do not loop.
    /// </summary>
    private static HashSet<Guid> GetAccountGroupAndDescendants(
        List<AccountGroup> allGroups, Guid rootGroupId)
    {
        var result = new HashSet<Guid> { rootGroupId };
        var queue = new Queue<Guid>();
        queue.Enqueue(rootGroupId);

        while (queue.Count > 0)
        {
            var currentId = queue.Dequeue();
            foreach (var childId in allGroups.Where(g => g.ParentGroupId == currentId).Select(g => g.Id))
            {
                if (result.Add(childId))
                    queue.Enqueue(childId);
            }
        }

        return result;
    }

    /// <summary>
    /// Applies the same breadth-first expansion as the account-group version, over stock item
    /// groups.
    /// </summary>
    private static HashSet<Guid> GetStockGroupAndDescendants(
        List<StockItemGroup> allGroups, Guid rootGroupId)
    {
        var result = new HashSet<Guid> { rootGroupId };
        var queue = new Queue<Guid>();
        queue.Enqueue(rootGroupId);

        while (queue.Count > 0)
        {
            var currentId = queue.Dequeue();
            foreach (var childId in allGroups.Where(g => g.ParentGroupId == currentId).Select(g => g.Id))
            {
                if (result.Add(childId))
                    queue.Enqueue(childId);
            }
        }

        return result;
    }
}
