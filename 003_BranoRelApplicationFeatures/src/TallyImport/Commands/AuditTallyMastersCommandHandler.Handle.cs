/*
 * Audits a company's ERP masters against a Tally XML export. The file is parsed, optionally cut
 * down to account masters, aligned to ERP names, and turned into one name set per category. ERP
 * rows in a compared category whose normalized name is missing from the file become unmatched.
 * Each unmatched row is kept if a reference, BOM link, child row or system flag still needs it,
 * and keep decisions spread through loops that repeat until nothing changes. When apply is
 * requested, the removable sets are deleted in batches, then one summary row per category and an
 * extras list are built, followed by secondary comparisons whose failures only log a warning.
 */
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.TallyImport.Commands;

/// <summary>
/// Parses the file once, classifies every unmatched master as removable or in use, optionally
/// removes the removable ones, and runs the secondary balance and placement comparisons.
/// </summary>
public partial class AuditTallyMastersCommandHandler : IRequestHandler<AuditTallyMastersCommand, TallyMastersAuditDto>
{
    /// <summary>
    /// Control runs strictly top to bottom. The removable sets must be final before the apply
    /// block, and removedMap and failedMap must be filled before the Compare calls, because
    /// BuildRows reads both maps into each summary row.
    /// </summary>
    public async Task<TallyMastersAuditDto> Handle(AuditTallyMastersCommand request, CancellationToken ct)
    {
        // Reassigned twice after parsing, once by the ledger-only trim and once by name alignment,
        // so every later step sees the aligned, possibly trimmed masters.
        ParsedTallyMasters parsed;
        // Any failure while opening or parsing, such as a missing file or malformed XML, is
        // reported as a validation error on the "File" key carrying the exception message; the
        // stream is disposed when the try block ends.
        try
        {
            await using var file = File.OpenRead(request.FilePath);
            parsed = TallyXmlParser.ParseMasters(file);
        }
        catch (Exception ex)
        {
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["File"] = [$"Could not parse the uploaded file as Tally XML: {ex.Message}"]
            });
        }

        var cid = request.CompanyId;
        // A non-null flag on the request wins; the company-level setting is queried only when the
        // request leaves it null.
        var ledgerOnly = request.LedgerOnly ?? await TallyLedgerBase.IsEnabledForCompanyAsync(_db, cid, ct);
        if (ledgerOnly)
        {
            // The record copy empties the inventory lists, so their name sets are empty and their
            // compare flags end up false. As a result no stock item, stock group or unit is
            // unmatched or removed, while voucher types are still compared.
            parsed = parsed with
            {
                Units = [],
                StockItems = [],
                StockGroups = []
            };
        }

        // Renamed counterparts are aligned to the names the export carries before comparing.
        parsed = await TallyMasterGuids.AlignNamesToErpAsync(_db, cid, parsed, ct);

        // ERP names are looked up below through Norm(...), so matching relies on these sets
        // holding names in that same normalized form.
        var tallyGroups = NameSet(parsed.Groups.Select(g => g.Name));
        var tallyLedgers = NameSet(parsed.Ledgers.Select(l => l.Name));
        // Only the stock group and voucher type lists are null-coalesced here; the other four
        // lists are read directly.
        var tallyStockGroups = NameSet((parsed.StockGroups ?? []).Select(g => g.Name));
        var tallyItems = NameSet(parsed.StockItems.Select(i => i.Name));
        var tallyUnits = NameSet(parsed.Units.Select(u => u.Symbol));
        var tallyTypes = NameSet((parsed.VoucherTypes ?? []).Select(t => t.Name));

        // Only a file that carries account masters is compared at all.
        var isCompany = tallyGroups.Count > 0 || tallyLedgers.Count > 0;

        // A category is compared only when the file carries account masters and that category
        // itself is non-empty. For example, a file with ledgers but no units leaves cmpUnits
        // false, so no ERP unit is flagged merely because the export omitted units.
        var cmpGroups = isCompany && tallyGroups.Count > 0;
        var cmpLedgers = isCompany && tallyLedgers.Count > 0;
        var cmpStockGroups = isCompany && tallyStockGroups.Count > 0;
        var cmpItems = isCompany && tallyItems.Count > 0;
        var cmpUnits = isCompany && tallyUnits.Count > 0;
        var cmpTypes = isCompany && tallyTypes.Count > 0;

        // Everything ERP holds, by name.
        var groupsQ = _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == cid)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId, g.IsSystemDefined });
        // Account groups, ledgers and stock items are read regardless of an active flag, while
        // stock groups, units and voucher types are restricted to active rows.
        var groups = await groupsQ.ToListAsync(ct);

        var ledgersQ = _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == cid)
            .Select(l => new { l.Id, l.Name, l.AccountGroupId });
        var ledgers = await ledgersQ.ToListAsync(ct);

        var stockGroupsQ = _db.StockItemGroups.AsNoTracking()
            .Where(g => g.CompanyId == cid && g.IsActive)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId });
        var stockGroups = await stockGroupsQ.ToListAsync(ct);

        var itemsQ = _db.StockItems.AsNoTracking()
            .Where(i => i.CompanyId == cid)
            .Select(i => new { i.Id, i.Name, i.UnitId, i.AlternateUnitId, i.ItemGroupId });
        var items = await itemsQ.ToListAsync(ct);

        var unitsQ = _db.Units.AsNoTracking()
            .Where(u => u.CompanyId == cid && u.IsActive)
            .Select(u => new { u.Id, u.Symbol });
        var units = await unitsQ.ToListAsync(ct);

        var typesQ = _db.VoucherTypes.AsNoTracking()
            .Where(t => t.CompanyId == cid && t.IsActive)
            .Select(t => new { t.Id, t.Name, t.IsSystemDefined });
        var types = await typesQ.ToListAsync(ct);

        // The rows in ERP whose name the file does not carry.
        var unmatchedGroups = groups.Where(g => cmpGroups && !tallyGroups.Contains(Norm(g.Name))).ToList();
        var unmatchedLedgers = ledgers.Where(l => cmpLedgers && !tallyLedgers.Contains(Norm(l.Name))).ToList();
        var unmatchedStockGroups = stockGroups.Where(g => cmpStockGroups && !tallyStockGroups.Contains(Norm(g.Name))).ToList();
        var unmatchedItems = items.Where(i => cmpItems && !tallyItems.Contains(Norm(i.Name))).ToList();
        var unmatchedUnits = units.Where(u => cmpUnits && !tallyUnits.Contains(Norm(u.Symbol))).ToList();
        var unmatchedTypes = types.Where(t => cmpTypes && !tallyTypes.Contains(Norm(t.Name))).ToList();

        // Only composed here, not executed; it serves as the join target and filter for
        // company-scoped, non-deleted vouchers in several reference queries.
        var liveVouchersQ = _db.Vouchers
            .Where(v => v.CompanyId == cid && !v.IsDeleted);

        // Every foreign-key column a live voucher, or any other record, can point at — a
        // ledger reached through ANY of these is "in use" and therefore never offered for deletion.
        var ledgerRefs = new HashSet<Guid>();
        // Reference queries run only when some ledger is unmatched. Voucher lines and party
        // ledgers are limited to this company's live vouchers; the other tables are read without a
        // company filter, so an id referenced from any of their rows counts as in use.
        if (unmatchedLedgers.Count > 0)
        {
            // Every column is projected to Guid? so that nullable and non-nullable sources all
            // pass through the same IdsAsync call.
            ledgerRefs.UnionWith(await IdsAsync(_db.VoucherLines
                .Join(liveVouchersQ, l => l.VoucherId, v => v.Id, (l, v) => (Guid?)l.LedgerId), ct));
            ledgerRefs.UnionWith(await IdsAsync(liveVouchersQ.Select(v => (Guid?)v.PartyLedgerId), ct));
            ledgerRefs.UnionWith(await IdsAsync(_db.VoucherTypes.Select(t => (Guid?)t.DefaultLedgerId), ct));
            ledgerRefs.UnionWith(await IdsAsync(_db.Contacts.Select(c => (Guid?)c.LinkedLedgerId), ct));
            ledgerRefs.UnionWith(await IdsAsync(_db.Users.Select(u => (Guid?)u.PartyLedgerId), ct));
            ledgerRefs.UnionWith(await IdsAsync(_db.PaymentGatewayOrders.Select(o => (Guid?)o.LedgerId), ct));
            ledgerRefs.UnionWith(await IdsAsync(_db.RewardPointTransactions.Select(o => (Guid?)o.LedgerId), ct));
            ledgerRefs.UnionWith(await IdsAsync(_db.CustomerPriceListAssignments.Select(o => (Guid?)o.LedgerId), ct));
            ledgerRefs.UnionWith(await IdsAsync(_db.MonthlyTargets.Select(o => (Guid?)o.ElectricityLedgerId), ct));
        }

        var itemRefs = new HashSet<Guid>();
        var bomStockItems = new List<(Guid StockItemId, Guid? UnitId)>();
        var bomComponents = new List<(Guid StockItemId, Guid ComponentStockItemId, Guid? UnitId)>();
        // Loaded when items or units are unmatched, because unit removability depends on which
        // items and BOMs stay.
        if (unmatchedItems.Count > 0 || unmatchedUnits.Count > 0)
        {
            itemRefs.UnionWith(await IdsAsync(_db.VoucherItemLines
                .Join(liveVouchersQ, l => l.VoucherId, v => v.Id, (l, v) => (Guid?)l.StockItemId), ct));
            itemRefs.UnionWith(await IdsAsync(_db.PriceListItems.Select(p => (Guid?)p.StockItemId), ct));
            itemRefs.UnionWith(await IdsAsync(_db.AddOnItemPreferences.Select(p => (Guid?)p.StockItemId), ct));
            itemRefs.UnionWith(await IdsAsync(_db.AddOnDailyProductions.Select(p => (Guid?)p.StockItemId), ct));
            itemRefs.UnionWith(await IdsAsync(_db.AddOnDailyStocks.Select(p => (Guid?)p.StockItemId), ct));
            itemRefs.UnionWith(await IdsAsync(_db.MonthlyTargetItems.Select(p => (Guid?)p.StockItemId), ct));
            // Owner-level BOM units for this company, kept so a unit can be held by a BOM whose
            // owner stays.
            var bomStockRows = await _db.BillOfMaterials.Where(b => b.CompanyId == cid)
                .Select(b => new { b.StockItemId, b.UnitId })
                .ToListAsync(ct);
            foreach (var row in bomStockRows)
                bomStockItems.Add((row.StockItemId, row.UnitId));
            // Components are joined to this company's BOMs so that each row carries its owner's
            // StockItemId; the component loop and the unit check both need that owner.
            var bomComponentRows = await _db.BillOfMaterialComponents
                .Join(_db.BillOfMaterials.Where(b => b.CompanyId == cid),
                    c => c.BillOfMaterialId, b => b.Id, (c, b) => new { b.StockItemId, c.ComponentStockItemId, c.UnitId })
                .ToListAsync(ct);
            foreach (var row in bomComponentRows)
                bomComponents.Add((row.StockItemId, row.ComponentStockItemId, row.UnitId));
        }

        var stockGroupRefs = unmatchedStockGroups.Count > 0
            ? await IdsAsync(_db.MonthlyTargetItems.Select(p => (Guid?)p.StockItemGroupId), ct)
            : new HashSet<Guid>();

        var typeRefs = unmatchedTypes.Count > 0
            ? await IdsAsync(liveVouchersQ.Select(v => (Guid?)v.VoucherTypeId), ct)
            : new HashSet<Guid>();

        // Starts from unmatched items with no direct reference, then loops until a full pass
        // changes nothing. For example, if kept item X has BOM component Y, Y leaves the set; if
        // Y's own BOM uses Z, a later pass drops Z too.
        var removableItems = unmatchedItems.Where(i => !itemRefs.Contains(i.Id)).Select(i => i.Id).ToHashSet();
        // A component of a BOM whose owner stays is still needed.
        for (var pass = true; pass;)
        {
            pass = false;
            foreach (var (owner, component, _) in bomComponents)
            {
                // Matched items are never in the set, so their components always stay.
                if (removableItems.Contains(component) && !removableItems.Contains(owner))
                {
                    removableItems.Remove(component);
                    pass = true;
                }
            }
        }

        // Now propagate "in use" backwards: a group still needed because something that
        // stays belongs to it.
        var removableStockGroups = unmatchedStockGroups
            .Where(g => !stockGroupRefs.Contains(g.Id))
            .Select(g => g.Id)
            .ToHashSet();
        // Same fixed-point shape as the item loop. If group G holds a kept item, G stays; its
        // parent P then stays on a later pass because its child G is no longer removable. Children
        // are checked across all stock groups, so a matched child always keeps its parent.
        for (var pass = true; pass;)
        {
            pass = false;
            // Snapshot to a list because the set is modified inside the loop.
            foreach (var g in unmatchedStockGroups.Where(x => removableStockGroups.Contains(x.Id)).ToList())
            {
                if (items.Any(i => i.ItemGroupId == g.Id && !removableItems.Contains(i.Id)) ||
                    stockGroups.Any(x => x.ParentGroupId == g.Id && !removableStockGroups.Contains(x.Id)))
                {
                    removableStockGroups.Remove(g.Id);
                    pass = true;
                }
            }
        }

        // A unit is still in use if a stock item that stays, or a BOM owner that stays,
        // declares it as its primary or alternate unit.
        var removableUnits = new HashSet<Guid>();
        // Runs after the item set is final. Units have no hierarchy, so one pass is enough, and
        // they are matched by Symbol rather than name.
        foreach (var row in unmatchedUnits)
        {
            var stillUsedByItem = items.Any(i => !removableItems.Contains(i.Id) &&
                (i.UnitId == row.Id || i.AlternateUnitId == row.Id));
            // Component rows are keyed by owner, so a component's unit keeps the unit only while
            // that BOM's owner stays.
            var stillUsedByBom = bomStockItems.Any(b => !removableItems.Contains(b.StockItemId) && b.UnitId == row.Id) ||
                bomComponents.Any(c => !removableItems.Contains(c.StockItemId) && c.UnitId == row.Id);
            if (!(stillUsedByItem || stillUsedByBom))
                removableUnits.Add(row.Id);
        }

        // Only direct references decide here. The importer-name check used later for ledgers only
        // labels rows that are already kept; it does not stop a free ledger from being removed.
        var removableLedgers = unmatchedLedgers
            .Where(l => !ledgerRefs.Contains(l.Id))
            .Select(l => l.Id)
            .ToHashSet();
        // A group still needed because a ledger or sub-group that stays belongs to it.
        var removableGroups = unmatchedGroups
            .Where(g => !g.IsSystemDefined)
            .Select(g => g.Id)
            .ToHashSet();
        // System-defined groups never enter the set, so their parents are also kept through the
        // child check. Ledgers are tested against the final ledger set, which is why this runs
        // after it.
        for (var pass = true; pass;)
        {
            pass = false;
            foreach (var g in unmatchedGroups.Where(x => removableGroups.Contains(x.Id)).ToList())
            {
                if (ledgers.Any(l => l.AccountGroupId == g.Id && !removableLedgers.Contains(l.Id)) ||
                    groups.Any(x => x.ParentGroupId == g.Id && !removableGroups.Contains(x.Id)))
                {
                    removableGroups.Remove(g.Id);
                    pass = true;
                }
            }
        }

        // Voucher types have no hierarchy: one that is unreferenced by a live voucher and not
        // system-defined is removable.
        var removableTypes = unmatchedTypes.Where(t => !typeRefs.Contains(t.Id) && !t.IsSystemDefined).Select(t => t.Id).ToHashSet();

        var removedMap = new Dictionary<string, int>();
        var failedMap = new Dictionary<string, int>();

        // Deletion requires the request flag and a file that carries account masters.
        var apply = request.Apply && isCompany;
        if (apply)
        {
            // Logs the counts before deleting. Items go first, then stock groups, units and
            // ledgers; account groups are ordered deepest first; voucher types go last. Every
            // batch delete is scoped by company id, and each category records removed and failed
            // counts under the same key its summary row uses.
            _logger.LogWarning("Tally masters parity apply for company {CompanyId}: removing stockItems={Items}, stockGroups={SG}, units={Units}, ledgers={Ledgers}, groups={Groups}, voucherTypes={Types}",
                cid, removableItems.Count, removableStockGroups.Count, removableUnits.Count, removableLedgers.Count, removableGroups.Count, removableTypes.Count);
            (removedMap["Stock items"], failedMap["Stock items"]) =
                await RemoveInBatchesAsync(removableItems,
                    batch => _db.StockItems.Where(i => i.CompanyId == cid && batch.Contains(i.Id)).ExecuteDeleteAsync(ct), ct);
            (removedMap["Stock groups"], failedMap["Stock groups"]) =
                await RemoveInBatchesAsync(removableStockGroups,
                    batch => _db.StockItemGroups.Where(g => g.CompanyId == cid && batch.Contains(g.Id)).ExecuteDeleteAsync(ct), ct);
            (removedMap["Units"], failedMap["Units"]) =
                await RemoveInBatchesAsync(removableUnits,
                    batch => _db.Units.Where(u => u.CompanyId == cid && batch.Contains(u.Id)).ExecuteDeleteAsync(ct), ct);
            (removedMap["Ledgers"], failedMap["Ledgers"]) =
                await RemoveInBatchesAsync(removableLedgers,
                    batch => _db.Ledgers.Where(l => l.CompanyId == cid && batch.Contains(l.Id)).ExecuteDeleteAsync(ct), ct);

            // Leaf groups first, so a parent is never cleared while a child still hangs on it.
            var orderedGroups = OrderDeepestFirst(unmatchedGroups
                .Where(g => removableGroups.Contains(g.Id))
                .Select(g => (g.Id, g.ParentGroupId))
                .ToList());
            (removedMap["Groups"], failedMap["Groups"]) =
                await RemoveInBatchesAsync(orderedGroups,
                    batch => _db.AccountGroups.Where(g => g.CompanyId == cid && batch.Contains(g.Id)).ExecuteDeleteAsync(ct), ct);
            (removedMap["Voucher types"], failedMap["Voucher types"]) =
                await RemoveInBatchesAsync(removableTypes,
                    batch => _db.VoucherTypes.Where(t => t.CompanyId == cid && batch.Contains(t.Id)).ExecuteDeleteAsync(ct), ct);
        }

        // Every category's figures are computed from the same unmatched list that feeds its
        // removable set, so the preview and the remove action read from a single source.
        var extras = new List<TallyMasterExtraDto>();
        // Filled by BuildRows with one row per Compare call, in the order of the calls below.
        var rowsOut = new List<TallyMasterAuditRowDto>();
        // Records the summary and kept rows, then lists every free row as an extra. The label
        // follows the apply flag alone; per-batch failures appear only in the summary row's failed
        // count.
        void Compare<T>(string category, bool compare, HashSet<string> tallyNames, int totalInErp,
            List<T> live, Func<T, Guid> id, Func<T, string> name, HashSet<Guid> free,
            Func<T, bool>? isAuthoritative = null, Func<T, string>? reason = null)
        {
            BuildRows(category, compare, tallyNames, totalInErp,
                candidates: live, id, name, free, isAuthoritative, reason);
            // A row is an extra only when nothing the current file would import shares its name.
            extras.AddRange(live
                .Where(x => free.Contains(id(x)) && !tallyNames.Contains(Norm(name(x))))
                .Select(x => new TallyMasterExtraDto(category, id(x), name(x), apply ? "Removed" : "Removable", null)));
        }

        // One summary row per category; the unmatched rows that must stay are listed as extras with
        // the reason they stay.
        void BuildRows<T>(string category, bool compare, HashSet<string> tallyNames, int totalInErp,
            List<T> candidates, Func<T, Guid> id, Func<T, string> name, HashSet<Guid> free,
            Func<T, bool>? isAuthoritative, Func<T, string>? reason)
        {
            // Splits kept rows by the optional predicate. When it is null, the invocation yields
            // null, which is not true, so every kept row counts as in use.
            var system = candidates.Where(x => !free.Contains(id(x)) && isAuthoritative?.Invoke(x) == true).ToList();
            var inUse = candidates.Where(x => !free.Contains(id(x)) && isAuthoritative?.Invoke(x) != true).ToList();
            // Example: 5 unmatched groups with 3 free and 1 system-defined give 5 candidates, 3
            // free, 1 in use and 1 system. The map lookups return 0 when apply did not run.
            rowsOut.Add(new TallyMasterAuditRowDto(category, compare, tallyNames.Count, totalInErp, candidates.Count,
                candidates.Count(x => free.Contains(id(x))), inUse.Count, system.Count,
                removedMap.GetValueOrDefault(category), failedMap.GetValueOrDefault(category)));
            // System rows carry no reason; in-use rows carry the category's reason text when one
            // is supplied.
            extras.AddRange(system.Select(x => new TallyMasterExtraDto(category, id(x), name(x), "SystemDefined", null)));
            extras.AddRange(inUse.Select(x => new TallyMasterExtraDto(category, id(x), name(x), "InUse", reason?.Invoke(x))));
        }

        // Only system-defined groups are labelled SystemDefined; every other kept group falls
        // under in use.
        Compare("Groups", cmpGroups, tallyGroups, groups.Count, unmatchedGroups,
            g => g.Id, g => g.Name, removableGroups,
            g => g.IsSystemDefined, _ => "sub-groups or ledgers that stay still belong to it");
        // Kept ledgers whose normalized name is in ImporterLedgerNames are labelled SystemDefined
        // instead of InUse.
        Compare("Ledgers", cmpLedgers, tallyLedgers, ledgers.Count, unmatchedLedgers,
            l => l.Id, l => l.Name, removableLedgers,
            l => ImporterLedgerNames.Contains(Norm(l.Name)),
            _ => "used by a live voucher or another record");
        // No authoritative predicate, so every kept stock group is reported as in use.
        Compare("Stock groups", cmpStockGroups, tallyStockGroups, stockGroups.Count, unmatchedStockGroups,
            g => g.Id, g => g.Name, removableStockGroups, null,
            _ => "stock items or sub-groups that stay still belong to it");
        // Kept stock items include components held by a staying BOM owner, not only directly
        // referenced items.
        Compare("Stock items", cmpItems, tallyItems, items.Count, unmatchedItems,
            i => i.Id, i => i.Name, removableItems, null,
            _ => "used by a live voucher, price list, BOM or add-on record");
        // System-defined types are never removable, so they always land in the SystemDefined
        // extras when unmatched.
        Compare("Voucher types", cmpTypes, tallyTypes, types.Count, unmatchedTypes,
            t => t.Id, t => t.Name, removableTypes, t => t.IsSystemDefined,
            _ => "live vouchers use it");
        // Units are reported and matched by symbol.
        Compare("Units", cmpUnits, tallyUnits, units.Count, unmatchedUnits,
            u => u.Id, u => u.Symbol, removableUnits, null,
            _ => "stock items or BOMs that stay use it");
        // Keyed case-insensitively and passed to the opening and closing audits; it stays empty
        // when the deleted-ledger audit fails or is not run.
        var deletedInErp = new Dictionary<string, DateTimeOffset?>(StringComparer.OrdinalIgnoreCase);
        List<TallyDeletedInErpDto>? deletedInErpList = null;
        // Only a file carrying account masters gets this comparison.
        if (isCompany)
        {
            // Cancellation is rethrown, while any other failure leaves the list null and the map
            // empty.
            try { (deletedInErpList, deletedInErp) = await DeletedLedgerAuditAsync(cid, parsed, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A secondary comparison — a failure here must not take the whole preview down with it.
                _logger.LogWarning(ex, "The deleted-in-ConnectERP comparison for company {CompanyId} failed", cid);
            }
        }

        // Opening balances on existing ledgers, compared only when ledgers are compared.
        TallyOpeningAuditDto? openingBalances = null;
        // The opening audit also receives the apply flag, so it runs in the same preview or apply
        // mode as the removal.
        if (cmpLedgers)
        {
            try { openingBalances = await AuditLedgerOpeningsAsync(cid, parsed.Ledgers, deletedInErp, apply, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "The ledger opening-balance comparison for company {CompanyId} failed", cid);
            }
        }

        // The closing balance of every account, set against Tally's Trial Balance.
        TallyClosingAuditDto? closingBalances = null;
        if (cmpLedgers)
        {
            // Receives the opening result, which is null if that audit failed.
            try { closingBalances = await AuditClosingBalancesAsync(cid, parsed.Ledgers, openingBalances, deletedInErp, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "The Trial Balance closing-figure comparison for company {CompanyId} failed", cid);
            }
        }

        // Opening quantity and rate on every stock item.
        TallyStockOpeningAuditDto? stockOpening = null;
        // Uses the stock items left after the ledger-only trim, and runs only when stock items are
        // compared.
        if (cmpItems)
        {
            try { stockOpening = await AuditStockOpeningAsync(cid, parsed.StockItems, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "The stock item opening quantity/rate comparison for company {CompanyId} failed", cid);
            }
        }

        // Each ledger's and group's parent, verified against Tally.
        TallyGroupPlacementAuditDto? groupPlacement = null;
        // Runs when either ledgers or groups are compared, because placement covers both.
        if (cmpLedgers || cmpGroups)
        {
            try { groupPlacement = await AuditGroupPlacementAsync(cid, parsed, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "The ledger / group placement comparison for company {CompanyId} failed", cid);
            }
        }

        // A null secondary result means that comparison was skipped or failed; the category rows
        // and extras are always returned.
        return new TallyMastersAuditDto(
            apply,
            isCompany,
            rowsOut,
            extras,
            openingBalances,
            closingBalances,
            stockOpening,
            deletedInErpList,
            groupPlacement);
    }
}
