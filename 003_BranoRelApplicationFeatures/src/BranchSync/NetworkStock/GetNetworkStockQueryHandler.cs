/*
 * Answers a query for a company's stock across the branch network, using the latest HQ snapshot
 * stored for that company. Handle loads the company's active sync identity and its snapshot, and
 * returns early when either is missing or a requested item or branch can't be found. Otherwise it
 * decodes the payload and matches HQ items to the company's own stock items by part number or
 * name. It then filters, sorts and pages the rows, and counts summaries. NominatedGroups and Na
 * build the group list and the empty early results.
 */
using System.Text.Json;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Domain.Entities.MultiBranch;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.NetworkStock;

public sealed class GetNetworkStockQueryHandler : IRequestHandler<GetNetworkStockQuery, NetworkStockDto>
{
    private readonly BranoRel.Application.Common.Interfaces.IApplicationDbContext _db;
    public GetNetworkStockQueryHandler(BranoRel.Application.Common.Interfaces.IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<NetworkStockDto> Handle(GetNetworkStockQuery request, CancellationToken ct)
    {
        var identity = await _db.BranchSyncIdentities.AsNoTracking()
            .FirstOrDefaultAsync(i => i.CompanyId == request.CompanyId && i.IsActive, ct);

        var snapshot = await _db.NetworkStockSnapshots.AsNoTracking()
            .FirstOrDefaultAsync(s => s.CompanyId == request.CompanyId, ct);

        // Nothing to show without a snapshot.
        if (identity == null && snapshot == null)
            return Na(false, "This company is not linked to HQ. Stock at other branches is available once the branch is enrolled with HQ in the Sync Center.");
        // A snapshot with no active identity still gets through, and every branch then counts as
        // elsewhere.
        if (snapshot == null)
            return Na(true, "No stock figures from HQ yet. They arrive with the Sync Center's next sync with HQ (every few minutes while it runs).");

        NetworkStockPayload payload;
        // A payload that is malformed or decodes to null becomes an empty payload, which gives no
        // branches and no rows rather than an error.
        try { payload = SyncJson.Deserialize<NetworkStockPayload>(snapshot.PayloadJson) ?? new NetworkStockPayload(); }
        catch (JsonException) { payload = new NetworkStockPayload(); }

        var thisBranch = identity?.BranchId;
        // Guid.Empty is only a value for the lambda below; that lambda runs only when thisBranch
        // has a value.
        var tb = thisBranch ?? Guid.Empty;

        var branches = payload.Branches
            .Select(b => new NetworkStockBranchDto(b.BranchId, b.BranchCode, b.BranchName, b.IsHeadquarters, b.BranchId == thisBranch, b.City, b.PhoneNumber, b.LastSyncAtUtc))
            .ToList();
        // This is the column of this branch in each item's quantity list. It is -1 when the
        // company has no identity or HQ does not list its branch.
        var hereColumn = thisBranch == null ? -1 : payload.Branches.FindIndex(b => b.BranchId == tb);

        // This company's own stock catalogue, joined by part number first, then by name.
        var mine = await _db.StockItems.AsNoTracking().Where(s => s.CompanyId == request.CompanyId)
            .Select(s => new { s.Id, s.Name, s.PartNumber, s.Barcode }).ToListAsync(ct);
        // On duplicate keys the first local item wins, in both dictionaries.
        var byPartNumber = mine.Where(l => !string.IsNullOrWhiteSpace(l.PartNumber))
            .GroupBy(l => SyncJson.NameKey(l.PartNumber!)).ToDictionary(g => g.Key, g => g.First());
        var byName = mine.GroupBy(l => SyncJson.NameKey(l.Name)).ToDictionary(g => g.Key, g => g.First());

        // Resolve a single requested item up front (for the "what it looks like at every branch" ask).
        string? focusName = null, focusPart = null;
        if (request.StockItemId is { } sid)
        {
            var focus = mine.FirstOrDefault(l => l.Id == sid);
            if (focus == null)
                return new NetworkStockDto(identity != null, true, snapshot.GeneratedAtUtc, snapshot.ReceivedAtUtc, payload.AsOfDate,
                    branches, new List<NetworkStockRowDto>(), 0, "That item is not in this company.", null, 0, 0);
            focusName = SyncJson.NameKey(focus.Name);
            // A blank local part number leaves focusPart null, so only the name can then match.
            focusPart = string.IsNullOrWhiteSpace(focus.PartNumber) ? null : SyncJson.NameKey(focus.PartNumber!);
        }

        HashSet<string>? groupNames = null;
        // A group name takes precedence over a group id. An id widens the filter to that group and
        // all its descendants, compared by normalised name.
        if (!string.IsNullOrWhiteSpace(request.GroupName))
            groupNames = new HashSet<string> { SyncJson.NameKey(request.GroupName!) };
        else if (request.StockGroupId is { } gid && gid != Guid.Empty)
        {
            var groups = await _db.StockItemGroups.AsNoTracking().Where(g => g.CompanyId == request.CompanyId).ToListAsync(ct);
            var ids = GroupHierarchyHelper.StockGroupAndDescendants(groups, gid);
            groupNames = groups.Where(g => ids.Contains(g.Id)).Select(g => SyncJson.NameKey(g.Name)).ToHashSet();
        }

        var hereBranchIndex = -1;
        if (request.BranchId is { } bid && bid != Guid.Empty)
        {
            hereBranchIndex = payload.Branches.FindIndex(b => b.BranchId == bid);
            // An unknown branch gives an empty result rather than ignoring the filter.
            if (hereBranchIndex < 0)
                return new NetworkStockDto(identity != null, true, snapshot.GeneratedAtUtc, snapshot.ReceivedAtUtc, payload.AsOfDate,
                    branches, new List<NetworkStockRowDto>(), 0, "That branch is not in HQ's figures.", NominatedGroups(payload), 0, 0);
        }

        var term = request.Search?.Trim();
        // Barcodes exist only on local items, so a barcode match is turned into that item's name
        // key. HQ items with that name then pass the search.
        var hits = string.IsNullOrEmpty(term) ? new HashSet<string>() : mine
            .Where(l => l.Barcode?.Contains(term, StringComparison.OrdinalIgnoreCase) == true)
            .Select(l => SyncJson.NameKey(l.Name)).ToHashSet();

        var rows = new List<NetworkStockRowDto>();
        foreach (var item in payload.Items)
        {
            var nameKey = SyncJson.NameKey(item.Name);
            var partKey = string.IsNullOrWhiteSpace(item.PartNumber) ? null : SyncJson.NameKey(item.PartNumber!);

            // An item passes when its part key equals focusPart or its name key equals focusName.
            // For example, a differently named HQ item with the same part number still matches.
            if (request.StockItemId is { } _ && focusName != null && (!(focusPart != null && partKey == focusPart) && nameKey != focusName))
                continue;

            if (!string.IsNullOrEmpty(term) && !item.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                                            && item.PartNumber?.Contains(term, StringComparison.OrdinalIgnoreCase) != true
                                            && item.GroupName?.Contains(term, StringComparison.OrdinalIgnoreCase) != true && !hits.Contains(nameKey))
                continue;

            // Quantities are padded with zeros or cut to the branch count, so column indexes stay
            // valid. With 3 branches, [5] becomes [5,0,0] and [1,2,3,4] becomes [1,2,3].
            var qty = item.Quantities.Count == payload.Branches.Count
                ? item.Quantities
                : item.Quantities.Concat(Enumerable.Repeat(0m, Math.Max(0, payload.Branches.Count - item.Quantities.Count))).Take(payload.Branches.Count).ToList();

            var here = hereColumn >= 0 ? qty[hereColumn] : 0m;
            // Only positive quantities at other columns add up. With qty [2,-1,4] and hereColumn
            // 0: here is 2, elsewhere is 4, and branchesWithStock is 1.
            var elsewhere = qty.Where((_, idx) => idx != hereColumn).Where(x => x > 0).Sum();
            var branchesWithStock = qty.Where((x, idx) => idx != hereColumn && x > 0).Count();

            // Keeps only items this branch lacks (zero or below) that some other branch holds.
            if (request.OnlyShortHere && (here > 0 || elsewhere <= 0)) continue;
            if (request.OnlyHeldElsewhere && elsewhere <= 0) continue; // nothing elsewhere to move
            // Items without a group are dropped whenever a group filter is active.
            if (groupNames != null && (item.GroupName == null || !groupNames.Contains(SyncJson.NameKey(item.GroupName!)))) continue;
            if (hereBranchIndex >= 0 && qty[hereBranchIndex] <= 0) continue; // not stocked at the chosen branch

            Guid? localItemId = null;
            // A part number that has no local match still falls back to the name.
            if (partKey != null && byPartNumber.TryGetValue(partKey, out var l1)) localItemId = l1.Id;
            else if (byName.TryGetValue(nameKey, out var l2)) localItemId = l2.Id;

            rows.Add(new NetworkStockRowDto(localItemId, item.Name, item.PartNumber, item.GroupName, item.Unit, item.SalesRate, here, elsewhere, branchesWithStock, qty));
        }

        IOrderedEnumerable<NetworkStockRowDto> ordered = request.Sort switch
        {
            NetworkStockSort.MostElsewhere => rows.OrderByDescending(r => r.ElsewhereQuantity),
            NetworkStockSort.MostBranches => rows.OrderByDescending(r => r.BranchesWithStock),
            NetworkStockSort.LeastHere => rows.OrderBy(r => r.HereQuantity),
            _ => rows.OrderBy(r => 0)
        };
        var ordered2 = ordered.ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();

        // A page size of 5 becomes 10, and page 0 becomes page 1. With page 3 and size 50, the
        // first 100 rows are skipped.
        var pageSize = Math.Clamp(request.PageSize, 10, 20000);
        var page = Math.Max(1, request.Page);
        var paged = ordered2.Skip((page - 1) * pageSize).Take(pageSize).ToList();

        // The total and both summary counts use all filtered rows, not just the current page. The
        // last two count items short here but held elsewhere, and items held anywhere else.
        return new NetworkStockDto(
            identity != null, true, snapshot.GeneratedAtUtc, snapshot.ReceivedAtUtc, payload.AsOfDate,
            branches, paged, ordered2.Count,
            hereColumn < 0 && identity != null ? "This branch is not in HQ's list of active branches; all branches are shown as \"elsewhere\"." : null,
            NominatedGroups(payload),
            ordered2.Count(r => r.HereQuantity <= 0 && r.ElsewhereQuantity > 0),
            ordered2.Count(r => r.ElsewhereQuantity > 0));
    }

    /// <summary>
    /// Returns distinct non-blank group names from the payload, with case ignored, sorted.
    /// </summary>
    internal static List<string> NominatedGroups(NetworkStockPayload p) => p.Items
        .Select(i => i.GroupName).Where(g => !string.IsNullOrWhiteSpace(g)).Select(g => g!)
        .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(g => g, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Passes false where the other results pass true, and leaves the snapshot times, payload date
    /// and group list null.
    /// </summary>
    internal static NetworkStockDto Na(bool linked, string message)
        => new(linked, false, null, null, null, new List<NetworkStockBranchDto>(), new List<NetworkStockRowDto>(), 0, message, null, 0, 0);
}
