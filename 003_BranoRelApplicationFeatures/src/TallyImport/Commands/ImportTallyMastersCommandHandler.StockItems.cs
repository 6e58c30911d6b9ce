/*
 * Imports Tally stock item masters into a company's inventory, creating items seen for the first
 * time and re-applying Tally's details to items already linked, then creating or updating their
 * bills of materials. The main method makes two passes over the same name-deduplicated list: the
 * first builds or updates items and registers every new item in the shared lookup dictionaries,
 * and the second resolves BOM components by name against that lookup, so items must all be
 * processed before any BOM. The dictionaries passed in are mutated, so the caller sees new items,
 * units and entities afterwards. Per-item failures become entries in the warnings list instead of
 * stopping the import. Two fallback helpers get or create a default unit or account group through
 * the mediator and recover when a conflicting record already exists.
 */
using FluentValidation;
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.TallyImport.Dtos;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.TallyImport.Commands;

public partial class ImportTallyMastersCommandHandler : IRequestHandler<ImportTallyMastersCommand, TallyMastersImportResultDto>
{
    /// <summary>
    /// Returns counts for the caller's result; skipped covers both items dropped as deleted in the
    /// ERP and every already-linked item, so itemsUpdated is a subset of skipped and never adds to
    /// created.
    /// </summary>
    private async Task<(int created, int skipped, int bomsCreated, int itemsUpdated, int bomsUpdated)> ImportStockItemsAsync(
        Guid companyId,
        IReadOnlyList<ParsedTallyStockItem> parsedItems,
        Dictionary<string, Guid> existingUnits,
        Dictionary<string, Guid> existingStockGroups,
        Dictionary<string, Guid> existingItems,
        Dictionary<Guid, StockItem> existingItemEntities,
        List<string> warnings,
        CancellationToken ct)
    {
        int created = 0, skipped = 0, bomsCreated = 0, itemsUpdated = 0, bomsUpdated = 0;
        // Set whenever any item, new or existing, carries a parseable costing method; after the
        // loop it decides whether the company needs a default costing method.
        bool anyCostingMethodImported = false;
        bool costingDefaultChanged = false;

        // Include both existing and newly created items in the lookup to prevent duplicates
        var itemLookup = new Dictionary<string, Guid>(existingItems, StringComparer.OrdinalIgnoreCase);

        // Distinct by name - duplicate masters in Tally would otherwise hit the unique constraint
        // on (CompanyId, Name) and throw a ValidationException.
        var distinct = parsedItems
            .Where(cg => !string.IsNullOrWhiteSpace(cg.Name))
            .GroupBy(cp => cp.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        // Counts every distinct item, including skipped ones, so progress is logged each time the
        // count reaches a multiple of MasterImportBatchSize.
        int stockItemProcessedCount = 0;
        foreach (var s in distinct)
        {
            if (++stockItemProcessedCount % MasterImportBatchSize == 0)
            {
                _logger.LogInformation(
                    "Tally stock item import progress: {Processed}/{Total} processed (Created={Created}, Skipped={Skipped})",
                    stockItemProcessedCount,
                    distinct.Count,
                    created,
                    skipped);
            }

            // Only a first import is ever skipped for being deleted; an item already linked keeps syncing.
            if (!itemLookup.ContainsKey(s.Name) && _deletedInErp.Items.Contains(s.Name.Trim()))
            {
                // Items are skipped as deleted only when the name is not yet linked and the
                // trimmed name is in the deleted set; linked items fall through to the update path
                // even if deleted.
                NoteDeletedInErp("Stock item", s.Name, warnings);
                skipped++;
                continue;
            }

            // New-item branch: builds the entity, registers it and ends with continue, so the
            // update code below runs only for names already in the lookup.
            if (!itemLookup.ContainsKey(s.Name))
            {
                // Resolve unit - default to "Nos" when missing
                Guid unitId;
                // An empty symbol or one not in existingUnits falls back; the fallback helper
                // caches its unit in existingUnits, so only the first miss can create it, but each
                // affected item still gets its own warning.
                if (!string.IsNullOrWhiteSpace(s.BaseUnitSymbol) && existingUnits.TryGetValue(s.BaseUnitSymbol!, out var knownUnitId))
                {
                    unitId = knownUnitId;
                }
                else
                {
                    unitId = await GetOrCreateFallbackUnitAsync(companyId, existingUnits, ct);
                    warnings.Add($"Stock item '{s.Name}': unit '{s.BaseUnitSymbol ?? "(none)"}' was not found - defaulted to '{FallbackUnitSymbol}'.");
                }

                // An empty group name leaves the item ungrouped without a warning; only a named
                // but unknown group is reported.
                Guid? groupId = null;
                if (!string.IsNullOrWhiteSpace(s.StockGroupName))
                {
                    if (existingStockGroups.TryGetValue(s.StockGroupName!, out var grpId))
                        groupId = grpId;
                    else
                        warnings.Add($"Stock item '{s.Name}': item group '{s.StockGroupName}' was not found - imported without a group.");
                }

                try
                {
                    // The opening rate is clamped so a negative Tally rate such as -12.5 is stored
                    // as 0, while the opening quantity passes through unchanged.
                    var item = new StockItem(
                        companyId,
                        s.Name,
                        unitId,
                        0,
                        0,
                        s.OpeningQty,
                        Math.Max(0, s.OpeningRate),
                        s.HsnCode,
                        s.GstRatePercent,
                        s.Aliases,
                        s.PartNumber,
                        null,
                        null,
                        null,
                        groupId,
                        false);

                    // Costing method and standard costs are set only when the text parses;
                    // non-empty unknown text gives a warning, and empty text silently keeps the
                    // item on the company default.
                    if (Reports.Common.StockCostingMethodInfo.TryParseTally(s.CostingMethodText, out var costingMethod))
                    {
                        item.SetCostingMethod(costingMethod);
                        item.SetStandardCosts(s.StandardCostsJson);
                        anyCostingMethodImported = true;
                    }
                    else if (!string.IsNullOrWhiteSpace(s.CostingMethodText))
                    {
                        warnings.Add($"Stock item '{s.Name}': costing method '{s.CostingMethodText}' is not one ConnectERP knows - the company default is used.");
                    }

                    if (s.Description != null)
                        item.SetDescription(s.Description);

                    // MRP is applied only when positive; the second argument is 0 here, whereas
                    // the resync path passes the item's existing ReorderLevel.
                    if (s.Mrp is { } mrp && mrp > 0)
                        item.SetRetailLimits(s.Mrp, 0);

                    // The item is tracked but not yet saved; registering its Id in itemLookup lets
                    // the BOM pass resolve it both as a finished item and as a component.
                    _db.StockItems.Add(item);
                    // Register the new item so later lookups by name find it.
                    itemLookup[s.Name] = item.Id;
                    // Written back into the caller's dictionaries so later import steps see the
                    // new item without another query.
                    existingItems[s.Name] = item.Id;
                    existingItemEntities[item.Id] = item;
                    // The batch save fires each time created reaches a multiple of
                    // MasterImportBatchSize; the remainder is saved after the loop.
                    created++;
                    // Save in batches to avoid one massive database transaction at the end
                    if (created % MasterImportBatchSize == 0)
                        await _db.SaveChangesAsync(ct);
                }
                catch (Exception ex)
                {
                    // Validation failures surface as import warnings so the remaining masters still import.
                    warnings.Add($"Stock item '{s.Name}': {DescribeValidationFailure(ex)}");
                }
                // A failed creation is not counted as created or skipped and leaves no lookup
                // entry, so its BOMs and any BOM lines naming it are dropped later with warnings.
                continue;
            }

            // Already imported once: re-apply its Tally details.
            try
            {
                // The indexer cannot miss because the name was found in itemLookup above; if no
                // entity is held for that Id, nothing is updated but the item is still counted as
                // skipped.
                var itemId = itemLookup[s.Name];
                if (existingItemEntities.TryGetValue(itemId, out var item))
                {
                    // Unlike creation, an unknown or empty Tally group keeps the current group and
                    // adds no warning.
                    Guid? groupId = item.ItemGroupId;
                    if (!string.IsNullOrWhiteSpace(s.StockGroupName) && existingStockGroups.TryGetValue(s.StockGroupName!, out var grpId))
                        groupId = grpId;

                    // Null and empty HSN codes count as equal, so a missing code on both sides is
                    // no change.
                    bool taxChanged = (item.HsnCode ?? "") != (s.HsnCode ?? "") || item.GstRatePercent != s.GstRatePercent;
                    bool groupChanged = item.ItemGroupId != groupId;

                    decimal clampedRate = Math.Max(0, s.OpeningRate);
                    // Small differences are ignored: quantities within 0.001 and rates within
                    // 0.005, e.g. a stored rate of 10.00 against Tally's 10.004 is no change but
                    // 10.006 is; the rate is not compared at all when Tally has zero quantity and
                    // a zero rate.
                    bool openingChanged = Math.Abs(item.OpeningStockQty - s.OpeningQty) >= 0.001m
                        || ((s.OpeningQty != 0m || clampedRate > 0m) && Math.Abs(item.OpeningStockRate - clampedRate) >= 0.005m);

                    // The costing method follows Tally on every sync, together with the standard cost table.
                    bool costingChanged = false;
                    if (Reports.Common.StockCostingMethodInfo.TryParseTally(s.CostingMethodText, out var costingMethod))
                    {
                        anyCostingMethodImported = true;

                        var standardCosts = s.StandardCostsJson;
                        // A change is detected from either the method or the standard cost JSON
                        // text, treating null JSON as empty; both are written together so they
                        // stay consistent.
                        costingChanged = item.CostingMethod != costingMethod
                            || (item.StandardCostsJson ?? "") != (standardCosts ?? "");
                        if (costingChanged)
                        {
                            item.SetCostingMethod(costingMethod);
                            item.SetStandardCosts(standardCosts);
                        }
                    }

                    // Alias, part number, description and MRP are only applied when Tally supplies a value.
                    bool identifiersChanged = (s.Aliases != null && (item.Aliases ?? "") != s.Aliases)
                        || (s.PartNumber != null && (item.PartNumber ?? "") != s.PartNumber);
                    // Values Tally leaves null keep the item's current ones, and the barcode is
                    // always preserved.
                    if (identifiersChanged)
                        item.SetIdentifiers(s.Aliases ?? item.Aliases, s.PartNumber ?? item.PartNumber, item.Barcode);

                    bool descriptionChanged = s.Description != null && (item.Description ?? "") != s.Description;
                    if (descriptionChanged)
                        item.SetDescription(s.Description);

                    // A zero or missing MRP from Tally never clears a stored MRP; only a positive,
                    // different value replaces it.
                    bool retailChanged = s.Mrp is { } synced && synced > 0 && item.Mrp != s.Mrp;
                    if (retailChanged)
                        item.SetRetailLimits(s.Mrp, item.ReorderLevel);

                    bool identityChanged = identifiersChanged || descriptionChanged || retailChanged;

                    if (taxChanged) item.SetTaxDetails(s.HsnCode, s.GstRatePercent);
                    if (groupChanged) item.SetItemGroup(groupId);
                    if (openingChanged) item.SetOpeningStock(s.OpeningQty, clampedRate);

                    // Any detected change gives one warning and one itemsUpdated count; the
                    // message always names HSN/GST and item group, even when only other fields
                    // changed.
                    if (taxChanged || groupChanged || openingChanged || costingChanged || identityChanged)
                    {
                        warnings.Add($"Stock item '{s.Name}': updated from Tally ({(openingChanged ? "opening quantity/rate, " : "")}{(costingChanged ? "costing method, " : "")}{(identityChanged ? "alias / part no. / description / MRP, " : "")}HSN/GST and/or item group changed since the last sync).");
                        itemsUpdated++;
                    }
                }
            }
            catch (Exception ex)
            {
                // The item is still counted as skipped below; setters that ran before the
                // exception keep their changes on the tracked entity.
                warnings.Add($"Stock item '{s.Name}': could not apply Tally's updated details - {DescribeValidationFailure(ex)}");
            }
            // Reached for every linked item, whether or not anything changed or the update threw.
            skipped++;
        }

        // Items carrying a costing method need a company default; when none is set yet, use Tally's own
        // default (Average Cost) and say so.
        if (anyCostingMethodImported)
        {
            // A company that already has a default costing method is left unchanged; only a
            // missing default is filled in.
            var costingCompany = await _db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct);
            if (costingCompany is not null && costingCompany.StockCostingMethod is null)
            {
                costingCompany.SetStockCostingMethod(StockCostingMethod.AvgCost);
                warnings.Add("Stock valuation: the company default costing method was set to 'Avg. Cost' (Tally's own default) - change it under the reports' Stock valuation setting if needed.");
                // This flag forces the save that follows, even when created is an exact multiple
                // of the batch size, zero included, and no item was updated.
                costingDefaultChanged = true;
            }
        }

        // Save a partial final batch, any updated items and a changed costing default.
        if ((created % MasterImportBatchSize != 0 || itemsUpdated > 0) || costingDefaultChanged)
            await _db.SaveChangesAsync(ct);

        // BOM changes are collected and saved once after the second pass.
        bool bomsNeedSave = false;

        // Runs after the item save, so BOMs can reference items created in the first pass through
        // itemLookup.
        foreach (var kvp in distinct)
        {
            var s = kvp;
            // Items skipped as deleted or that failed creation have no lookup entry, so their
            // Tally BOMs are ignored without a warning.
            if (s.Boms != null && s.Boms.Count > 0 && itemLookup.TryGetValue(s.Name, out var stockItemId))
            {
                // Load the item's existing BOMs with their component lines so a resync compares against the real components.
                var existingBoms = await _db.BillOfMaterials
                    .Include(b => b.Components)
                    .Where(b => b.CompanyId == companyId && b.StockItemId == stockItemId)
                    .ToListAsync(ct);
                // Existing BOMs are keyed by trimmed, case-insensitive name; when two share a
                // name, TryAdd keeps the first.
                var existingBomsByName = new Dictionary<string, BillOfMaterial>(StringComparer.OrdinalIgnoreCase);
                foreach (var b in existingBoms)
                {
                    existingBomsByName.TryAdd(b.Name.Trim(), b);
                }

                foreach (var bom in s.Boms)
                {
                    var resolvedComps = new List<(Guid ComponentId, decimal Quantity)>();
                    foreach (var c in bom.Components)
                    {
                        // Component names are trimmed and looked up case-insensitively; an
                        // unresolved component is left out of the BOM with a warning rather than
                        // failing it.
                        var compName = c.ComponentItemName?.Trim();
                        if (string.IsNullOrWhiteSpace(compName) || !itemLookup.TryGetValue(compName, out var compId))
                        {
                            warnings.Add($"BOM '{bom.Name}' for item '{s.Name}': raw material component '{c.ComponentItemName}' was not found in stock masters.");
                            continue;
                        }

                        // Zero or negative quantities are dropped, so they never reach
                        // AddComponent.
                        if (c.Quantity <= 0)
                        {
                            warnings.Add($"BOM '{bom.Name}' for item '{s.Name}': component '{c.ComponentItemName}' has an invalid quantity ({c.Quantity}) - skipped.");
                            continue;
                        }

                        resolvedComps.Add((compId, c.Quantity));
                    }

                    // A Tally BOM whose trimmed name matches an existing one updates it instead of
                    // creating a second BOM.
                    if (existingBomsByName.TryGetValue(bom.Name.Trim(), out var existingBom))
                    {
                        // Both sides are sorted by component Id before comparing, so {(A,2),(B,1)}
                        // and {(B,1),(A,2)} count as equal and no update is made.
                        var existingMat = existingBom.Components.Select(c => (c.ComponentStockItemId, c.Quantity)).OrderBy(c => c.ComponentStockItemId).ToList();
                        var newMat = resolvedComps.OrderBy(c => c.ComponentId).ToList();
                        // An empty resolved list never counts as changed, so a resync where no
                        // component resolves keeps the stored components.
                        bool matChanged = newMat.Count > 0 && !existingMat.SequenceEqual(newMat.Select(c => (c.ComponentId, c.Quantity)));

                        bool outputChanged = existingBom.OutputQuantity != bom.OutputQuantity;

                        if (matChanged || outputChanged)
                        {
                            // The header is rewritten with Tally's name and output quantity but
                            // keeps the existing default flag.
                            existingBom.UpdateHeader(bom.Name, bom.OutputQuantity, existingBom.IsDefault);
                            if (matChanged)
                            {
                                // The pre-clear snapshot lets the loop below find the component
                                // objects AddComponent created and add them to the context for
                                // insertion.
                                var before = existingBom.Components.ToHashSet();
                                existingBom.ClearComponents();
                                foreach (var c in resolvedComps)
                                {
                                    existingBom.AddComponent(c.ComponentId, c.Quantity);
                                }
                                foreach (var added in existingBom.Components.Where(c => !before.Contains(c)))
                                {
                                    _db.BillOfMaterialComponents.Add(added);
                                }
                            }
                            warnings.Add($"BOM '{bom.Name}' for item '{s.Name}': updated from Tally (components and/or output quantity changed since the last sync).");
                            bomsUpdated++;
                            bomsNeedSave = true;
                        }
                        // Skips creation whether or not the existing BOM changed.
                        continue;
                    }

                    // Each BOM created here is marked as default, including when one item brings
                    // several BOMs from Tally.
                    var newBom = new BillOfMaterial(companyId, stockItemId, bom.Name, bom.OutputQuantity, isDefault: true);
                    foreach (var c in resolvedComps)
                    {
                        newBom.AddComponent(c.ComponentId, c.Quantity);
                    }
                    // A BOM with no resolved components is not added; its dropped lines were
                    // already reported above.
                    if (newBom.Components.Count > 0)
                    {
                        _db.BillOfMaterials.Add(newBom);
                        // Registering the new BOM sends a later Tally BOM with the same trimmed
                        // name for this item to the update path instead of creating a duplicate.
                        existingBomsByName.TryAdd(bom.Name.Trim(), newBom);
                        bomsCreated++;
                        bomsNeedSave = true;
                    }
                }
            }
        }

        if (bomsNeedSave)
            await _db.SaveChangesAsync(ct);

        // The fallback unit, if created, was saved by its own command, independent of these
        // counts.
        return (created, skipped, bomsCreated, itemsUpdated, bomsUpdated);
    }

    /// <summary>
    /// Returns the cached fallback group Id when present; otherwise creates an Asset group with
    /// debit balance through the mediator and caches the result in the caller's dictionary.
    /// </summary>
    private async Task<Guid> GetOrCreateFallbackGroupAsync(Guid companyId, Dictionary<string, Guid> existingGroups, CancellationToken ct)
    {
        if (existingGroups.TryGetValue(FallbackGroupName, out var cached)) return cached;

        try
        {
            var created = await _sender.Send(new BranoRel.Application.Features.AccountGroups.Commands.CreateAccountGroupCommand(
                companyId, FallbackGroupName, null, GroupNature.Asset, BalanceType.Debit, false), ct);
            existingGroups[FallbackGroupName] = created.Id;
            return created.Id;
        }
        catch (ConflictException)
        {
            // Concurrent run created it first - fetch and cache
            var g = await _db.AccountGroups.FirstAsync(g => g.CompanyId == companyId && g.Name == FallbackGroupName, ct);
            existingGroups[FallbackGroupName] = g.Id;
            return g.Id;
        }
    }

    private async Task<Guid> GetOrCreateFallbackUnitAsync(Guid companyId, Dictionary<string, Guid> existingUnits, CancellationToken ct)
    {
        // Same get-or-create pattern as the group helper, keyed by FallbackUnitSymbol in the
        // caller's unit dictionary, so repeated misses in one import reuse one unit.
        if (existingUnits.TryGetValue(FallbackUnitSymbol, out var cached)) return cached;

        try
        {
            var created = await _sender.Send(new BranoRel.Application.Features.Inventory.Commands.CreateUnitCommand(
                companyId, FallbackUnitSymbol, "Numbers", 0), ct);
            existingUnits[FallbackUnitSymbol] = created.Id;
            return created.Id;
        }
        catch (ConflictException)
        {
            // Recovers from a conflict by loading the unit with the same symbol and caching it, so
            // later calls return from the dictionary.
            var u = await _db.Units.FirstAsync(u => u.CompanyId == companyId && u.Symbol == FallbackUnitSymbol, ct);
            existingUnits[FallbackUnitSymbol] = u.Id;
            return u.Id;
        }
    }

    /// <summary>
    /// The first matching keyword list wins, checked in the order income, expense, asset-side loans, liability; for
    /// example "Sales Accounts" gives Income and "Cost of Sales" also gives Income because "sales"
    /// is checked first.
    /// </summary>
    private static GroupNature InferGroupNature(ParsedTallyGroup g)
    {
        // PrimaryGroupHint is preferred over the group's own name, and the text is lowercased so
        // the lowercase keywords below match.
        var hint = (g.PrimaryGroupHint ?? g.Name).ToLowerInvariant();

        if (ContainsAny(hint, "income", "sales", "revenue", "gain")) return GroupNature.Income;
        if (ContainsAny(hint, "expense", "purchase", "cost", "overhead", "cess", "charges")) return GroupNature.Expense;
        // Only the literal "(asset)" matches here, e.g. "Loans (Asset)" returns Asset before the
        // liability check can match "loan".
        if (ContainsAny(hint, "(asset)")) return GroupNature.Asset;
        if (ContainsAny(hint, "liabilit", "creditor", "capital", "loan", "duties", "provision", "reserve", "payable")) return GroupNature.Liability;
        // Everything else - bank, cash, deposits, debtors, assets or unknown - is Asset.
        return GroupNature.Asset;
    }

    /// <summary>
    /// string.Contains does an ordinal, case-sensitive match, which is why the hint is lowercased
    /// first.
    /// </summary>
    private static bool ContainsAny(string haystack, params string[] needles)
        => needles.Any(haystack.Contains);

    /// <summary>Flattens the project's validation exceptions - FluentValidation.ValidationException and
    /// ValidationAppException - into one readable line.</summary>
    private static string DescribeValidationFailure(Exception ex)
    {
        // Each key's messages are expanded, e.g. Name with "is required" and "too long" gives
        // "Name: is required; Name: too long"; an exception with an empty error collection falls
        // through to its message.
        if (ex is ValidationAppException app && app.Errors.Count > 0)
            return string.Join("; ", app.Errors.SelectMany(kv => kv.Value.Select(msg => $"{kv.Key}: {msg}")));
        if (ex is ValidationException ve && ve.Errors.Any())
            return string.Join("; ", ve.Errors.Select(e => $"{e.PropertyName}: {e.ErrorMessage}"));
        return ex.Message;
    }
}
