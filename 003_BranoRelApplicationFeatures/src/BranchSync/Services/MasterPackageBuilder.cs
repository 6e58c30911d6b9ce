/*
 * Assembles one company's master-data snapshot from the application database context, with every
 * query scoped to that company and run without change tracking. Stock items are read first, either
 * all or the given ids. The units, groups and categories those items reference then follow from
 * them. Groups and categories are loaded whole and walked in memory to collect ancestors, then
 * emitted with each parent ahead of its children. Ledgers are selected the same way as items, and
 * the company's messaging settings are attached last.
 */
using BranoRel.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Services;

/// <summary>
/// Builds the <see cref="MasterPackagePayload"/> for a company – the master data snapshot
/// (units, stock groups, stock categories, stock items, ledgers and messaging settings)
/// that a branch imports to maintain those masters locally.
///
/// The builder infers the stock groups / categories a selection references and walks every
/// PARENT up into the set (so the branch can recreate the full hierarchy); ParentX always
/// precedes X for an in-package dependency.
/// </summary>
public static class MasterPackageBuilder
{
    public static async Task<MasterPackagePayload> BuildAsync(
        IApplicationDbContext db,
        Guid companyId,
        bool allStockItems,
        IReadOnlyCollection<Guid> stockItemIds,
        bool allLedgers,
        IReadOnlyCollection<Guid> ledgerIds,
        CancellationToken ct)
    {
        // ---- Stock items ----
        var items = db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == companyId);
        if (!allStockItems)
        {
            // A null id collection becomes an empty list, so a partial selection with null ids
            // yields no items. The list is what the query's Contains filters against.
            var ids = stockItemIds?.ToList() ?? new List<Guid>();
            items = items.Where(s => ids.Contains(s.Id));
        }
        // Items are sorted by name, and that order carries into the payload. An item without a
        // unit gets the symbol "NOS". A missing group or category gives a null name, which then
        // has no effect on the hierarchy walks below.
        var itemRows = await items
            .OrderBy(s => s.Name)
            .Select(s => new
            {
                s.Name,
                UnitSymbol = s.Unit != null ? s.Unit.Symbol : "NOS",
                GroupName = s.ItemGroup != null ? s.ItemGroup.Name : null,
                CategoryName = s.StockCategory != null ? s.StockCategory.Name : null,
                s.StockCategoryId,
                s.PartNumber,
                s.Aliases,
                s.Barcode,
                s.HsnCode,
                s.GstRatePercent,
                s.SalesRate,
                s.PurchaseRate,
                s.IsActive,
                s.UnitId,
                s.ItemGroupId
            })
            .ToListAsync(ct);

        // Units of measure the selection uses.
        var usedUnitIds = itemRows.Select(i => i.UnitId).Distinct().ToList();
        // Only units referenced by the selected items are exported, sorted by symbol.
        var units = await db.Units.AsNoTracking()
            .Where(u => u.CompanyId == companyId && usedUnitIds.Contains(u.Id))
            .OrderBy(u => u.Symbol)
            .Select(u => new MasterUnit(u.Symbol, u.Name, u.DecimalPlaces))
            .ToListAsync(ct);

        // ---- Stock groups: every group used + all its ancestors, parents first ----
        var allGroups = await db.StockItemGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId, g.Code })
            .ToListAsync(ct);
        // Lookup of the company's full group table by id, shared by the ancestor walk and by Emit
        // for parent names.
        var byId = allGroups.ToDictionary(g => g.Id);
        var needed = new HashSet<Guid>();
        foreach (var gid in itemRows.Where(i => i.ItemGroupId.HasValue).Select(i => i.ItemGroupId!.Value).Distinct())
        {
            var cur = (Guid?)gid;
            var guard = 0;
            // Climbs from an item's group through its parents. It stops at a null parent, a parent
            // outside the company's groups, or a group already collected, which covers shared
            // ancestors and cycles, and it also stops after 50 steps. Example: item group C with
            // parent B, whose parent is A, adds C, B and A; a later item in B stops at once.
            while (cur is Guid g && byId.ContainsKey(g) && needed.Add(g) && guard++ < 50)
                cur = byId[g].ParentGroupId;
        }
        var orderedGroups = new List<MasterStockGroup>();
        var emitted = new HashSet<Guid>();
        void Emit(Guid id, int depth)
        {
            // Returns early for groups already emitted or past depth 50, so cycles and deep chains
            // end.
            if (emitted.Contains(id) || depth > 50) return;
            var g = byId[id];
            // Recursing into a collected parent first guarantees the parent's row precedes the
            // child's.
            if (g.ParentGroupId is Guid p && needed.Contains(p)) Emit(p, depth + 1);
            // Add is checked again because the recursive call may already have emitted this id
            // through a cycle.
            if (emitted.Add(id))
                orderedGroups.Add(new MasterStockGroup(
                    g.Name,
                    g.ParentGroupId is Guid pp && byId.TryGetValue(pp, out var pg) ? pg.Name : null,
                    g.Code));
        }
        // Groups are started in name order. Example: needed {Apples with parent Fruit, Fruit}
        // starts at Apples, which emits Fruit and then Apples.
        foreach (var gid in needed.OrderBy(i => byId[i].Name)) Emit(gid, 0);

        // ---- Stock categories: every category used + all its ancestors, parents first ----
        var allCategories = await db.StockCategories.AsNoTracking()
            .Where(c => c.CompanyId == companyId)
            .Select(c => new { c.Id, c.Name, c.ParentCategoryId, c.Code, c.ProductType })
            .ToListAsync(ct);
        var catById = allCategories.ToDictionary(c => c.Id);
        var neededCats = new HashSet<Guid>();
        // Same ancestor climb as for groups, over category parents, with the same stop conditions
        // and 50-step cap.
        foreach (var cid in itemRows.Where(i => i.StockCategoryId.HasValue).Select(i => i.StockCategoryId!.Value).Distinct())
        {
            var cur = (Guid?)cid;
            var guard = 0;
            while (cur is Guid c2 && catById.ContainsKey(c2) && neededCats.Add(c2) && guard++ < 50)
                cur = catById[c2].ParentCategoryId;
        }
        var orderedCategories = new List<MasterStockCategory>();
        var emittedCats = new HashSet<Guid>();
        // Mirrors Emit for categories and also carries each category's product type.
        void EmitCat(Guid id, int depth)
        {
            if (emittedCats.Contains(id) || depth > 50) return;
            var c = catById[id];
            if (c.ParentCategoryId is Guid p && neededCats.Contains(p)) EmitCat(p, depth + 1);
            if (emittedCats.Add(id))
                orderedCategories.Add(new MasterStockCategory(
                    c.Name,
                    c.ParentCategoryId is Guid pp && catById.TryGetValue(pp, out var pc) ? pc.Name : null,
                    c.Code,
                    c.ProductType));
        }
        // Categories are started in name order, each one pulling its parents ahead of it.
        foreach (var cid in neededCats.OrderBy(i => catById[i].Name)) EmitCat(cid, 0);

        var stockItems = itemRows.Select(i => new MasterStockItem(
            i.Name, i.UnitSymbol, i.GroupName, i.PartNumber, i.Aliases, i.Barcode, i.HsnCode,
            i.GstRatePercent, i.SalesRate, i.PurchaseRate, i.IsActive, i.CategoryName)).ToList();

        // ---- Ledgers ----
        var ledgers = db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId);
        if (!allLedgers)
        {
            // As with items, null ids mean no ledgers when not exporting all.
            var ids = ledgerIds?.ToList() ?? new List<Guid>();
            ledgers = ledgers.Where(l => ids.Contains(l.Id));
        }
        // A ledger with no account group gets an empty group name and is dropped after loading, so
        // it never reaches the package.
        var ledgerRows = (await ledgers
            .OrderBy(l => l.Name)
            .Select(l => new MasterLedger(
                l.Name,
                l.AccountGroup != null ? l.AccountGroup.Name : string.Empty,
                l.Alias,
                l.Address,
                l.State,
                l.PinCode,
                l.Gstin,
                l.GstRegistrationType,
                l.Pan,
                l.Email,
                l.PhoneNumber,
                l.GstRatePercent, l.IsActive))
            .ToListAsync(ct))
            .Where(l => !string.IsNullOrWhiteSpace(l.GroupName))
            .ToList();

        // Messaging is null when the company row is missing or its HasAny reports false. Schema is
        // fixed at 1, and the timestamp is the UTC build time.
        return new MasterPackagePayload
        {
            Messaging = await db.Companies.AsNoTracking()
                .Where(c => c.Id == companyId)
                .Select(c => new MasterMessaging(
                    c.SmsProviderName, c.SmsApiKey, c.SmsSenderId,
                    c.WhatsappProviderName, c.WhatsappApiKey, c.WhatsappPhoneNumberId,
                    c.WhatsappNotificationsEnabled))
                .FirstOrDefaultAsync(ct) is { } m && m.HasAny ? m : null,
            Schema = 1,
            GeneratedAtUtc = DateTimeOffset.UtcNow,
            Units = units,
            StockGroups = orderedGroups,
            StockCategories = orderedCategories,
            StockItems = stockItems,
            Ledgers = ledgerRows
        };
    }
}
