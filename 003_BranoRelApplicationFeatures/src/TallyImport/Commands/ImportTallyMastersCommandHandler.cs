using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BranoRel.Shared.Exceptions;
using BalanceType = BranoRel.Domain.Enums.BalanceType;

namespace BranoRel.Application.Features.TallyImport.Commands;

// Imports Tally masters into a company:
// - units, deduped by symbol against what already exists,
// - ledgers under their resolved account groups, with opening balance and party details; ledgers
//   that already exist are moved to their correct group and updated when Tally's details changed,
//   and ledgers already deleted in ConnectERP are skipped instead of being recreated,
// - stock item groups, matched-or-created by name and nested under their Tally parent, resolved
//   over several passes because Tally does not guarantee parents are listed before children.
public partial class ImportTallyMastersCommandHandler
    : IRequestHandler<ImportTallyMastersCommand, TallyMastersImportResultDto>
{
    private async Task<(int Created, int Skipped)> ImportUnitsAsync(Guid companyId, IReadOnlyList<ParsedTallyUnit> parsedUnits, Dictionary<string, Guid> existingUnits, List<string> warnings, CancellationToken ct)
    {
        int created = 0, skipped = 0;
        // Symbols are trimmed and compared ignoring case, so "KG" and " kg" collapse to one unit,
        // keeping the first one listed.
        var distinct = parsedUnits
            .Where(u => !string.IsNullOrWhiteSpace(u.Symbol))
            .GroupBy(u => u.Symbol.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        foreach (var u in distinct)
        {
            var symbol = u.Symbol.Trim();
            // The existingUnits lookup uses whatever comparer the caller built the dictionary
            // with. The database query below matches ignoring case either way.
            if (existingUnits.ContainsKey(symbol))
            {
                skipped++;
                continue;
            }

            // Re-check the DB directly instead of trusting the pre-fetched
            // existingUnits snapshot: a concurrent import for the same company may
            // have written this symbol since the snapshot was taken.
            var existingUnit = await _db.Units.FirstOrDefaultAsync(
                x => x.CompanyId == companyId && x.Symbol.Trim().ToLower() == symbol.ToLower(), ct);
            if (existingUnit is not null)
            {
                existingUnits[symbol] = existingUnit.Id;
                skipped++;
                continue;
            }
            try
            {
                var name = string.IsNullOrWhiteSpace(u.Name) ? symbol : u.Name.Trim();
                // Names are cut to 100 characters so an over-long Tally name still imports instead
                // of failing validation.
                if (name.Length > 100) name = name[..100];
                // Decimal places are clamped to 0 to 4, so for example 6 becomes 4 and -1 becomes
                // 0.
                var decimals = Math.Clamp(u.DecimalPlaces, 0, 4);
                var result = await _sender.Send(new CreateUnitCommand(companyId, symbol, name, decimals), ct);
                existingUnits[symbol] = result.Id;
                created++;
            }
            catch (ConflictException)
            {
                // A conflict means the symbol was created between the check above and the send.
                // Its id is recorded so later lookups in this run find it.
                var existingUnitNow = await _db.Units.FirstOrDefaultAsync(
                    x => x.CompanyId == companyId && x.Symbol.Trim().ToLower() == symbol.ToLower(), ct);
                if (existingUnitNow is not null)
                    existingUnits[symbol] = existingUnitNow.Id;
                skipped++;
            }
            catch (Exception ex)
            {
                // Any other failure is reported and counted neither as created nor as skipped.
                warnings.Add($"Unit '{symbol}': {DescribeValidationFailure(ex)}");
            }
        }

        return (created, skipped);
    }

    private async Task<(int Created, int Skipped, int Healed, int Updated)> ImportLedgersAsync(Guid companyId, IReadOnlyList<ParsedTallyLedger> parsedLedgers, Dictionary<string, Guid> existingGroups, Dictionary<string, Guid> existingLedgers, Dictionary<Guid, Ledger> existingLedgerEntities, List<string> warnings, CancellationToken ct)
    {
        int created = 0, skipped = 0, healed = 0, updated = 0, updatedSinceLastSave = 0;
        // The fallback group may not exist yet. GetOrCreateFallbackGroupAsync can add it later in
        // this pass, but this local copy is not refreshed.
        var fallbackGroupId = existingGroups.TryGetValue(FallbackGroupName, out var fid) ? fid : Guid.Empty;
        // Duplicates are matched by name ignoring case, and the first occurrence wins, so later
        // spellings of the same ledger never reach the update path.
        var distinct = parsedLedgers
            .Where(l => !string.IsNullOrWhiteSpace(l.Name))
            .GroupBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        int ledgerProcessedCount = 0;
        foreach (var l in distinct)
        {
            // The counter advances before any skip decision, so progress is logged every
            // MasterImportBatchSize ledgers, whether each one was created, skipped or failed.
            if (++ledgerProcessedCount % MasterImportBatchSize == 0)
            {
                _logger.LogInformation(
                    "Tally ledger import progress: {Processed}/{Total} processed (Created={Created}, Skipped={Skipped}, Healed={Healed})",
                    ledgerProcessedCount, distinct.Count, created, skipped, healed);
            }

            if (existingLedgers.TryGetValue(l.Name, out var existingLedgerId))
            {
                var healedThisLedger = false;

                // A ledger that already exists but sits in a different group than the one
                // Tally's parent resolves to (e.g. it was filed under FallbackGroupName on an
                // earlier run) is moved to the resolved group.
                var parentGroupName = l.ParentGroupName?.Trim();
                // Ledgers whose Tally parent is "Primary" or "(none)" are never moved. Only a
                // named group that exists in existingGroups can trigger a move.
                if (!string.IsNullOrWhiteSpace(parentGroupName)
                    && !parentGroupName.Equals("Primary", StringComparison.OrdinalIgnoreCase)
                    && !parentGroupName.Equals("(none)", StringComparison.OrdinalIgnoreCase)
                    && existingGroups.TryGetValue(parentGroupName, out var resolvedGroupId)
                    && existingLedgerEntities.TryGetValue(existingLedgerId, out var existingLedgerEntity)
                    && existingLedgerEntity.AccountGroupId != resolvedGroupId)
                {
                    // Guid.Empty marks "no fallback group known yet". The check keeps an empty id
                    // from matching and mislabelling the warning.
                    var wasInFallback = fallbackGroupId != Guid.Empty && existingLedgerEntity.AccountGroupId == fallbackGroupId;
                    existingLedgerEntity.MoveToGroup(resolvedGroupId);
                    warnings.Add(wasInFallback
                        ? $"Ledger '{l.Name}': re-parented from '{FallbackGroupName}' to '{parentGroupName}' (its correct group is now available)."
                        : $"Ledger '{l.Name}': moved to group '{parentGroupName}' to match Tally (it sat in a different group in ConnectERP).");
                    healed++;
                    healedThisLedger = true;
                }

                // Compare the fields Tally owns (opening balance, GST and contact details, alias)
                // against what's stored and update the ledger only when they differ.
                try
                {
                    // The comparison and updates run inside the try, so a domain validation
                    // failure becomes a warning. The move to the resolved group above has already
                    // been applied and still stands.
                    if (existingLedgerEntities.TryGetValue(existingLedgerId, out var existing))
                    {
                        var tallyBalanceType = l.OpeningBalanceIsDebit ? BalanceType.Debit : BalanceType.Credit;
                        var tallyGstType = ParseGstRegistrationType(l.GstRegistrationTypeRaw);
                        // Null and empty strings compare as equal, so a missing value on either
                        // side does not count as a change. Alias is compared only when Tally
                        // supplies one, so an alias set in ConnectERP is kept when Tally has none.
                        var changed =
                            existing.OpeningBalance != l.OpeningBalance
                            || existing.OpeningBalanceType != tallyBalanceType
                            || (existing.Gstin ?? "") != (l.Gstin ?? "")
                            || existing.GstRegistrationType != tallyGstType
                            || (existing.State ?? "") != (l.State ?? "")
                            || (existing.Address ?? "") != (l.Address ?? "")
                            || (existing.PinCode ?? "") != (l.PinCode ?? "")
                            || (existing.Pan ?? "") != (l.Pan ?? "")
                            || (existing.Email ?? "") != (l.Email ?? "")
                            || (existing.PhoneNumber ?? "") != (l.PhoneNumber ?? "")
                            || (l.Alias is not null && (existing.Alias ?? "") != l.Alias);

                        if (changed)
                        {
                            existing.SetOpeningBalance(l.OpeningBalance, tallyBalanceType);
                            existing.SetPartyDetails(l.Address, l.State, l.PinCode, l.Gstin, tallyGstType, l.Pan, l.Email, l.PhoneNumber);
                            if (l.Alias is not null)
                                existing.SetAlias(l.Alias);
                            warnings.Add($"Ledger '{l.Name}': updated from Tally (opening balance and/or GST/contact details changed since the last sync).");
                            updated++;
                            healedThisLedger = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    warnings.Add($"Ledger '{l.Name}': could not apply Tally's updated details - {DescribeValidationFailure(ex)}");
                }

                // The prefix increment counts only existing ledgers that were actually moved or
                // updated. Every MasterImportBatchSize-th such change triggers a save, for example
                // the 500th when the size is 500.
                if (healedThisLedger
                    && ++updatedSinceLastSave % MasterImportBatchSize == 0)
                {
                    await _db.SaveChangesAsync(ct);
                }
                // Existing ledgers always count as skipped, even when they were also healed or
                // updated. The healed and updated totals overlap with skipped.
                skipped++;
                continue;
            }

            // The deleted-in-ERP check applies only to ledgers not found in existingLedgers, so a
            // ledger that still exists is always updated rather than skipped here.
            if (_deletedInErp.Ledgers.Contains(l.Name.Trim()))
            {
                NoteDeletedInErp("Ledger", l.Name, warnings);
                skipped++;
                continue;
            }

            Guid groupId;
            var parentName = l.ParentGroupName?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(parentName) && existingGroups.TryGetValue(parentName, out var pn))
            {
                groupId = pn;
            }
            // A ledger with no parent group of its own (Tally exports exactly this shape
            // for the "Profit & Loss A/c" ledger) belongs with the company's retained
            // earnings rather than in the fallback catch-all, so try the P&L-side groups
            // first before treating an absent parent like an unrecognized one.
            else if (string.IsNullOrWhiteSpace(parentName)
                     || parentName.Equals("(none)", StringComparison.OrdinalIgnoreCase)
                     || parentName.Equals("Primary", StringComparison.OrdinalIgnoreCase)
                     || parentName.Equals("Profit & Loss A/c", StringComparison.OrdinalIgnoreCase)
                     || parentName.Equals("Profit & Loss", StringComparison.OrdinalIgnoreCase)
                     || l.Name.Equals("Profit & Loss A/c", StringComparison.OrdinalIgnoreCase)
                     || l.Name.Equals("Profit & Loss", StringComparison.OrdinalIgnoreCase))
            {
                // The P&L side is tried in this order: Retained Earnings, Capital Account,
                // Primary, Sales Accounts. Only when none of these exist does the ledger go to the
                // fallback group, with a warning.
                if (existingGroups.TryGetValue("Retained Earnings", out var reId))
                    groupId = reId;
                else if (existingGroups.TryGetValue("Capital Account", out var capId))
                    groupId = capId;
                else if (existingGroups.TryGetValue("Primary", out var primId))
                    groupId = primId;
                else if (existingGroups.TryGetValue("Sales Accounts", out var salesId))
                    groupId = salesId;
                else
                {
                    groupId = await GetOrCreateFallbackGroupAsync(companyId, existingGroups, ct);
                    warnings.Add($"Ledger '{l.Name}': parent group '{l.ParentGroupName ?? "(none)"}' was not found - filed under '{FallbackGroupName}'.");
                }
            }
            else
            {
                groupId = await GetOrCreateFallbackGroupAsync(companyId, existingGroups, ct);
                warnings.Add($"Ledger '{l.Name}': parent group '{l.ParentGroupName ?? "(none)"}' was not found - filed under '{FallbackGroupName}'.");
            }

            try
            {
                // Creation stores Math.Max(0, balance), so a negative Tally opening balance such
                // as -500 is created as 0, and its direction comes only from
                // OpeningBalanceIsDebit.
                var ledger = new Ledger(companyId, l.Name, groupId, Math.Max(0, l.OpeningBalance), l.OpeningBalanceIsDebit ? BalanceType.Debit : BalanceType.Credit);
                // Start with the same conservative behaviour defaults a manually-created ledger gets.
                ledger.ConfigureBehaviour(false, false, false, null, null);
                ledger.SetPartyDetails(l.Address, l.State, l.PinCode, l.Gstin, ParseGstRegistrationType(l.GstRegistrationTypeRaw), l.Pan, l.Email, l.PhoneNumber);
                if (l.Alias is not null) ledger.SetAlias(l.Alias);
                _db.Ledgers.Add(ledger);
                // Registering the new ledger in both maps lets later lookups in this run treat it
                // as existing.
                existingLedgers[l.Name] = ledger.Id;
                existingLedgerEntities[ledger.Id] = ledger;
                // Because `created` is only incremented after a successful Add, the batch save
                // counts only ledgers that actually joined the context.
                created++;
                // Persist in batches instead of one unsaved multi-thousand-entity context
                // for the whole pass.
                if (created % MasterImportBatchSize == 0)
                {
                    await _db.SaveChangesAsync(ct);
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"Ledger '{l.Name}': {DescribeValidationFailure(ex)}");
            }
        }

        // A final save is needed when either counter stopped off a batch boundary. With a batch
        // size of 500 and 1,234 created, the last 234 ledgers are still unsaved here.
        if (created % MasterImportBatchSize != 0 || updatedSinceLastSave % MasterImportBatchSize != 0)
        {
            await _db.SaveChangesAsync(ct);
        }
        return (created, skipped, healed, updated);
    }

    // Returns (Created, Skipped, Healed): "Healed" is an existing group whose parent did not
    // match Tally's nesting and got its parent corrected via MoveUnder.
    private async Task<(int Created, int Skipped, int Healed)> ImportStockItemGroupsAsync(Guid companyId, IReadOnlyList<ParsedTallyStockItemGroup> parsedGroups, Dictionary<string, Guid> existingGroups, List<string> warnings, CancellationToken ct)
    {
        int created = 0, skipped = 0, healed = 0;
        var distinct = parsedGroups
            .Where(n => !string.IsNullOrWhiteSpace(n.Name))
            .GroupBy(n => n.Name, StringComparer.OrdinalIgnoreCase)
            .Select(s => s.First())
            .ToList();

        // A Tally file doesn't have to list parents before children, so groups are
        // resolved iteratively: each pass creates the groups whose parent is already
        // known, and the pass cap guards against a cyclic feed.
        var remaining = new List<ParsedTallyStockItemGroup>(distinct);
        // The cap of 10 passes limits how deep an out-of-order parent chain can be resolved by
        // passes. Anything still unresolved is created at the top level afterwards.
        const int maxPasses = 10;
        int pass = 0;
        while (pass < maxPasses && remaining.Count > 0)
        {
            var createdThisPass = new List<ParsedTallyStockItemGroup>();
            foreach (var g in remaining)
            {
                if (existingGroups.TryGetValue(g.Name, out var existingId))
                {
                    // The group exists already. Besides skipping it, check whether its
                    // parent matches Tally's own nesting.
                    Guid? wantedStockParent = null;
                    // A Tally parent of "Primary" leaves wantedStockParent null, so the comparison
                    // below means the group should sit at the top level.
                    var parentIsOurPrimary = string.Equals(g.ParentName?.Trim(), "Primary", StringComparison.OrdinalIgnoreCase);
                    var shouldCheckParent = false;
                    if (parentIsOurPrimary)
                    {
                        shouldCheckParent = true;
                    }
                    else if (!string.IsNullOrWhiteSpace(g.ParentName) && existingGroups.TryGetValue(g.ParentName.Trim(), out var w) && w != existingId)
                    {
                        wantedStockParent = w;
                        shouldCheckParent = true;
                    }
                    if (shouldCheckParent)
                    {
                        // The group is re-read from the database so that MoveUnder acts on a
                        // tracked entity, not on the id snapshot.
                        var existingGroup = await _db.StockItemGroups.FirstOrDefaultAsync(x => x.Id == existingId, ct);
                        if (existingGroup is not null && existingGroup.ParentGroupId != wantedStockParent)
                        {
                            // Tally's "Primary" is ConnectERP's top level (ParentGroupId = null).
                            // Before moving, walk up from the wanted parent: if it reaches this
                            // group, the move would create a loop. All of the company's parent
                            // links are read once up front so the walk needs no further queries.
                            var childrenParentIds = await _db.StockItemGroups
                                .Where(x => x.CompanyId == companyId)
                                .ToDictionaryAsync(x => x.Id, x => x.ParentGroupId, ct);
                            var healWouldBeCyclic = false;
                            Guid? walkStock = wantedStockParent;
                            // The bound of 200 steps also ends the walk on a parent chain that
                            // already loops, so a corrupted hierarchy cannot hang the import.
                            var walkLimit = 200; // depth bound for the ancestor walk
                            while (walkStock.HasValue && walkLimit-- > 0)
                            {
                                var nodeId = walkStock.Value;
                                if (nodeId == existingId)
                                {
                                    healWouldBeCyclic = true;
                                    break;
                                }
                                // A parent id not found in the company's map ends the walk as if
                                // it reached the top level, and the move is then allowed.
                                walkStock = childrenParentIds.TryGetValue(nodeId, out var up) ? up : (Guid?)null;
                            }

                            if (healWouldBeCyclic)
                            {
                                warnings.Add($"Stock group '{g.Name}': Tally moved it under '{g.ParentName}', but that would create a loop - left where it is.");
                            }
                            else
                            {
                                try
                                {
                                    existingGroup.MoveUnder(wantedStockParent);
                                    // Save this repair on its own so a later failure in this
                                    // pass cannot lose it.
                                    await _db.SaveChangesAsync(ct);
                                    warnings.Add($"Stock group '{g.Name}': moved to '{(wantedStockParent.HasValue ? g.ParentName.Trim() : "top level")}' to match Tally.");
                                    healed++;
                                }
                                catch (InvalidOperationException)
                                {
                                    // MoveUnder rejected the placement; the group stays where it is.
                                }
                            }
                        }
                    }
                    skipped++;
                    // Existing groups are added to this list too, so they leave `remaining`.
                    // Otherwise they would keep the loop alive and count as progress on every
                    // pass.
                    createdThisPass.Add(g);
                    continue;
                }

                // Any other stock group with its parent already resolved can be created on
                // this pass. Missing/unresolved parents are carried into the next pass.
                Guid? guidParent = null;
                if (!string.IsNullOrWhiteSpace(g.ParentName)
                    && !g.ParentName.Equals("Primary", StringComparison.OrdinalIgnoreCase))
                {
                    if (!existingGroups.TryGetValue(g.ParentName, out var pgid))
                        continue; // parent belongs to a later pass
                    guidParent = pgid;
                }

                try
                {
                    var result = await _sender.Send(new CreateStockItemGroupCommand(companyId, g.Name, guidParent, null), ct);
                    // Registering the new id right away lets children later in the same pass
                    // resolve against it, so a parent-first feed finishes in one pass.
                    existingGroups[g.Name] = result.Id;
                    created++;
                    createdThisPass.Add(g);
                }
                catch (ConflictException)
                {
                    skipped++;
                    createdThisPass.Add(g);
                }
                catch (Exception ex)
                {
                    warnings.Add($"Stock group '{g.Name}': {DescribeValidationFailure(ex)}");
                    // Failed groups are also removed from `remaining`, so a group that fails
                    // validation is warned about once. It is not retried on every pass or
                    // recreated at the top level.
                    createdThisPass.Add(g);
                }
            }

            foreach (var g in createdThisPass)
                remaining.Remove(g);

            // A full pass with nothing resolved means whatever remains has an
            // unresolvable parent chain - stop rather than spinning out maxPasses
            // iterations for nothing.
            if (createdThisPass.Count == 0) break;
            pass = pass + 1;
        }

        // Groups whose parent never resolved are created at the top level.
        foreach (var g in remaining)
        {
            // A group may already have been registered under this name by an earlier create, so it
            // is counted as skipped rather than sent again.
            if (existingGroups.ContainsKey(g.Name)) { skipped++; continue; }
            try
            {
                var result = await _sender.Send(new CreateStockItemGroupCommand(companyId, g.Name, null, null), ct);
                existingGroups[g.Name] = result.Id;
                created++;
            }
            catch (ConflictException)
            {
                skipped++;
            }
            catch (Exception ex)
            {
                warnings.Add($"Stock group '{g.Name}': {DescribeValidationFailure(ex)}");
            }
        }

        return (created, skipped, healed);
    }
}
