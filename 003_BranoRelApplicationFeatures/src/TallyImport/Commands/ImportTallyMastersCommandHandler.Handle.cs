using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.TallyImport.Commands;

public partial class ImportTallyMastersCommandHandler
    : MediatR.IRequestHandler<ImportTallyMastersCommand, TallyMastersImportResultDto>
{
    public async Task<TallyMastersImportResultDto> Handle(ImportTallyMastersCommand request, CancellationToken ct)
    {
        var warnings = new List<string>();

        ParsedTallyMasters parsed;
        try
        {
            await using var stream = File.OpenRead(request.FilePath);
            parsed = TallyXmlParser.ParseMasters(stream);
        }
        catch (Exception ex)
        {
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["File"] = [$"Could not parse the uploaded file as Tally XML: {ex.Message}"],
            });
        }

        // Masters "Ledger-Base Only" Import: when the flag is on for this tenant, every
        // stock master carried in the file - stock items, units and stock groups alike -
        // is skipped in full. Decided on the FINAL flag value so the whole stock branch
        // below finds nothing to do. The skips are countable and reported.
        var ledgerOnly = request.LedgerOnly ?? await TallyLedgerBase.IsEnabledForCompanyAsync(_db, request.CompanyId, ct);
        // LedgerOnly on the request, when set, overrides the tenant flag. The company lookup runs
        // only when the request leaves it null.
        if (ledgerOnly)
        {
            var skippedItems = parsed.StockItems.Count;
            var skippedUnits = parsed.Units.Count;
            // StockGroups may be absent from the parse, unlike Units and StockItems. A missing
            // list counts as zero skipped groups.
            var skippedGroups = parsed.StockGroups?.Count ?? 0;
            // A warning is added only when something was actually dropped. An empty stock section
            // in a ledger-only company adds no noise.
            if (skippedItems + skippedUnits + skippedGroups > 0)
                warnings.Add(
                    $"Ledger-Base Only: {skippedItems} stock item(s), {skippedUnits} unit(s) " +
                    $"and {skippedGroups} stock group(s) in the Tally file were left out (no inventory).");
            // The parsed record is replaced, not changed in place. Every stock pass below sees
            // empty lists, so nothing about units, stock groups or items is read or written. The
            // counts taken above are the only record of what was dropped.
            parsed = parsed with
            {
                Units = [], StockItems = [], StockGroups = [],
            };
        }

        // ---- Deletions: records the user removed in ERP are never re-imported ----------
        // The names are loaded once, here, for the whole import.
        _deletedInErp = await LoadDeletedInErpNamesAsync(request.CompanyId, ct);
        // The skipped list is instance state. It is cleared on each run so names reported by an
        // earlier run on this handler do not leak into this result.
        _deletedInErpSkipped.Clear();
        // This count decides both reconcile passes and is returned as GuidsImported. When it is
        // zero, no GUID-based deletion evidence or rename following happens at all.
        var importDecisionCount = TallyMasterGuids.CountWithGuid(parsed);
        var renamesForAlias = new List<string>();

        if (importDecisionCount > 0)
        {
            // ---- Evidence + the reconcile pass -----------------------------------------
            // The GUID-proven deleted names are added to the deleted-set, and the masters
            // are RECONCILED here, BEFORE create/update, so a Tally rename of a
            // soft-deleted master adopts its row and reactivates it instead of creating
            // a duplicate beside it.
            var (deletedGroups, deletedLedgers, deletedItems) =
                await TallyMasterGuids.FindDeletedByGuidAsync(_db, request.CompanyId, parsed, ct);
            // These sets are merged before any create pass runs. A master proven deleted by GUID
            // is then skipped even when Tally exports it under a different name.
            _deletedInErp.Groups.UnionWith(deletedGroups);
            _deletedInErp.Ledgers.UnionWith(deletedLedgers);
            _deletedInErp.Items.UnionWith(deletedItems);

            var (_, revivedNames) = await TallyMasterGuids.ReconcileAllAsync(
                _db, request.CompanyId, parsed, allowRename: true, warnings: warnings, ct);
            // Revived names are returned as RenamesApplied. They are also repeated as warnings so
            // the user sees them in the warning list.
            renamesForAlias.AddRange(revivedNames);
            foreach (var n in revivedNames)
                warnings.Add($"Renamed to follow Tally - {n}");
        }
        else if (parsed.Groups.Count + parsed.Ledgers.Count + parsed.StockItems.Count > 0)
        {
            // Reconcile needs the export's GUID attributes. None on ANY master means no
            // master can be followed by GUID - they are still matched by name.
            warnings.Add(
                "Tally's masters export carried no GUIDs - masters were matched by name " +
                "only, so a rename made in Tally cannot be followed.");
        }

        // ---- Account Groups ------------------------------------------------------------
        // Existing-by-name groups → id; then the import
        var existingGroupRows = await _db.AccountGroups
            .Where(g => g.CompanyId == request.CompanyId)
            .Select(g => new { g.Name, g.Id })
            .ToListAsync(ct);
        // Names are trimmed and compared ignoring case. For example, " Sundry Debtors" and "sundry
        // debtors" map to one key. When duplicates exist, the first row's id wins.
        var groupsByName = existingGroupRows
            .GroupBy(g => g.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

        // Tally-faithful hierarchy heal: a group nested under the wrong parent is
        // re-parented onto Tally's real structure; every fix is reported.
        foreach (var (name, parent) in await HealSeedGroupHierarchyAsync(groupsByName, ct))
            warnings.Add(
                $"Group '{name}': nested under '{parent}' (was previously top-level) - matches Tally's real structure.");

        // This is read after the hierarchy heal so the snapshot reflects any re-parenting. It is
        // keyed by id so ImportGroupsAsync can read each group's nature and balance without a
        // query per group.
        var groupSnapshot = (await _db.AccountGroups
            .Where(g => g.CompanyId == request.CompanyId)
            .Select(g => new
            {
                g.Id, g.Nature, g.NormalBalance, g.AffectsGrossProfit,
            })
            .ToListAsync(ct))
            .GroupBy(g => g.Id)
            .ToDictionary(g => g.Key, g => new GroupInfo(
                g.First().Nature, g.First().NormalBalance, g.First().AffectsGrossProfit));

        // Groups must be imported before ledgers. ImportLedgersAsync resolves parents through
        // groupsByName, which this call is given to work from.
        var (groupsCreated, groupsSkipped, groupsHealed) = await ImportGroupsAsync(
            request.CompanyId, parsed.Groups, groupsByName, groupSnapshot, warnings, ct);

        // ---- Units (must exist before stock items reference them) ----------------------
        var existingUnitNames = (await _db.Units
            .Where(u => u.CompanyId == request.CompanyId)
            .Select(u => new { u.Symbol, u.Id })
            .ToListAsync(ct))
            .GroupBy(u => u.Symbol.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

        // existingUnitNames is shared with ImportStockItemsAsync. Units created here must be
        // visible there for items to find their unit.
        var (unitsCreated, unitsSkipped) = await ImportUnitsAsync(
            request.CompanyId, parsed.Units, existingUnitNames, warnings, ct);

        // ---- Ledgers (now that groups exist) -------------------------------------------
        var existingLedgers = (await _db.Ledgers
            .Where(l => l.CompanyId == request.CompanyId)
            .Select(l => new { l.Name, l.Id })
            .ToListAsync(ct))
            .GroupBy(l => l.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

        // These are full tracked entities, not projections, so ImportLedgersAsync can update
        // existing rows in place. The name map above only resolves name to id.
        var existingLedgerRows = (await _db.Ledgers
            .Where(l => l.CompanyId == request.CompanyId)
            .ToListAsync(ct))
            .GroupBy(l => l.Id)
            .ToDictionary(g => g.Key, g => g.First());

        var (ledgersCreated, ledgersSkipped, ledgersHealed, ledgersUpdated) = await ImportLedgersAsync(
            request.CompanyId, parsed.Ledgers, groupsByName, existingLedgers, existingLedgerRows,
            warnings, ct);

        // ---- Stock Item Groups (groups first so items can reference them) -------------
        var existingStockItemGroupNames = (await _db.StockItemGroups
            .Where(g => g.CompanyId == request.CompanyId)
            .Select(g => new { g.Name, g.Id })
            .ToListAsync(ct))
            .GroupBy(g => g.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

        // The existing names passed here are later used by the stock item pass to resolve item
        // groups.
        var (stockGroupsCreated, stockGroupsSkipped, stockGroupsHealed) =
            await ImportStockItemGroupsAsync(
                request.CompanyId, parsed.StockGroups ?? [], existingStockItemGroupNames, warnings, ct);

        // ---- Stock Items ---------------------------------------------------------------
        var existingStockItems = (await _db.StockItems
            .Where(s => s.CompanyId == request.CompanyId)
            .Select(s => new { s.Name, s.Id })
            .ToListAsync(ct))
            .GroupBy(s => s.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

        // As with ledgers, full tracked rows are loaded so that updates can modify existing stock
        // items directly.
        var existingStockItemRows = (await _db.StockItems
            .Where(s => s.CompanyId == request.CompanyId)
            .ToListAsync(ct))
            .GroupBy(s => s.Id)
            .ToDictionary(g => g.Key, g => g.First());

        var (stockCreated, stockSkipped, bomsCreated, stockUpdated, bomsUpdated) = await ImportStockItemsAsync(
            request.CompanyId, parsed.StockItems, existingUnitNames,
            existingStockItemGroupNames, existingStockItems, existingStockItemRows,
            warnings, ct);

        // ---- Voucher Types (bring customer-defined types into ERP) ---------------------
        var existingVoucherTypes = (await _db.VoucherTypes
            .Where(vt => vt.CompanyId == request.CompanyId)
            .ToListAsync(ct))
            .GroupBy(vt => vt.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Voucher types are keyed to the whole entity rather than an id, so the import can update
        // matched types directly.
        var (voucherTypesCreated, voucherTypesSkipped) = await ImportVoucherTypesAsync(
            request.CompanyId, parsed.VoucherTypes ?? [], existingVoucherTypes, warnings, ct);

        // Reconcile-first has now done its work: adopted rows carry the new names,
        // revived rows are back to IsActive=true. This second pass (no reactivation)
        // runs after every master pass above, so a GUID never lands on a row a later
        // pass skipped.
        if (importDecisionCount > 0)
            _ = await TallyMasterGuids.ReconcileAllAsync(
                _db, request.CompanyId, parsed, allowRename: false, warnings: warnings, ct);

        // SkippedDeletedInErp is copied to a new list. The result therefore does not share the
        // instance field that the next run clears.
        return new TallyMastersImportResultDto(
            GroupsCreated: groupsCreated,
            GroupsSkipped: groupsSkipped,
            GroupsHealed: groupsHealed,
            UnitsCreated: unitsCreated,
            UnitsSkipped: unitsSkipped,
            LedgersCreated: ledgersCreated,
            LedgersSkipped: ledgersSkipped,
            LedgersHealed: ledgersHealed,
            LedgersUpdated: ledgersUpdated,
            StockItemGroupsCreated: stockGroupsCreated,
            StockItemGroupsSkipped: stockGroupsSkipped,
            StockItemGroupsHealed: stockGroupsHealed,
            StockItemsCreated: stockCreated,
            StockItemsSkipped: stockSkipped,
            StockItemsUpdated: stockUpdated,
            BomsCreated: bomsCreated,
            BomsUpdated: bomsUpdated,
            Warnings: warnings,
            VoucherTypesCreated: voucherTypesCreated,
            VoucherTypesSkipped: voucherTypesSkipped,
            SkippedDeletedInErp: _deletedInErpSkipped.ToList(),
            RenamesApplied: renamesForAlias,
            GuidsImported: importDecisionCount,
            LedgerOnlyApplied: ledgerOnly);
    }
}
