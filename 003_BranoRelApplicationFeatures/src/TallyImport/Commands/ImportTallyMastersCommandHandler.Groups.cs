using BranoRel.Application.Features.AccountGroups.Commands;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.TallyImport.Commands;

public partial class ImportTallyMastersCommandHandler : IRequestHandler<ImportTallyMastersCommand, TallyMastersImportResultDto>
{
    private readonly Common.Interfaces.IApplicationDbContext _db;
    private readonly ISender _sender;
    private readonly ILogger<ImportTallyMastersCommandHandler> _logger;

    // Stock items the Tally export doesn't say which group they belong to (no PARENT at all)
    // land here — a clearly-named holding group the user can reassign items out of afterwards,
    // rather than being dropped or pretending Tally assigned them intentionally.
    private const string FallbackGroupName = "Tally Import - Unmapped";
    private const string FallbackUnitSymbol = "Nos";

    // Not Tally data — just how many master rows to write in one SaveChanges. Also caps how far
    // WouldCreateGroupCycle walks up a (possibly corrupt) parent chain.
    private const int MasterImportBatchSize = 200;

    /// <summary>
    /// Known-good parent→child corrections to the built-in <see cref="AccountGroup.MasterGroups"/>
    /// seed tree, for companies whose database predates a fix to that seed (the seed's *own*
    /// <c>ConnectERP</c> parent assignment for these groups was never what Tally actually
    /// exports — e.g. Tally nests <c>Sundry Debtors</c> under <c>Current Assets</c>, while the
    /// seed put it at the root). Healed once per import run by
    /// <see cref="HealSeedGroupHierarchyAsync"/>, before the normal created/skipped pass — it
    /// never re-parents a group that already has some other parent (would clobber real user
    /// edits made after the seed).
    /// </summary>
    private static readonly (string child, string parent)[] KnownSeedNestingFixes =
    {
        // A fresh database creates its groups directly from the now-corrected
        // <see cref="AccountGroupSeedData"/>, so this only matters for databases that were
        // seeded before that fix.
        ("Sundry Debtors", "Current Assets"),
        // Same class of bug, equally present in the original seed:
        //   * Branch/Divisions (branch units — Tally nests it under Sundry Creditors, not the
        //     seed's root).
        //   * Direct/Indirect Expenses (the seed's literal names — real Tally exports
        //     use the condensed "Indirect Exps." alias).
        ("Branch/Divisions", "Sundry Creditors"),
        ("Direct Expenses", "Direct Exps."),
        ("Indirect Expenses", "Indirect Exps."),
    };

    /// <summary>
    /// Names of groups, ledgers and stock items the user deleted in ERP, loaded once per import run
    /// by <see cref="LoadDeletedInErpNamesAsync"/>. Every import target that matches one of them is
    /// skipped and remembered in <see cref="_deletedInErpSkipped"/> for the sync report — a deletion
    /// is the only kind of deviation the import has no backup to restore from, so it's the single
    /// most important one to be able to show after the fact.
    /// </summary>
    private DeletedNames _deletedInErp = DeletedNames.Empty;
    private readonly List<string> _deletedInErpSkipped = new();

    public ImportTallyMastersCommandHandler(
        Common.Interfaces.IApplicationDbContext db,
        ISender sender,
        ILogger<ImportTallyMastersCommandHandler> logger)
    {
        _db = db;
        _sender = sender;
        _logger = logger;
    }

    /// <summary>
    /// Reads the names of every soft-deleted group / ledger / stock item in the company
    /// (including system-defined ones — a customer who has deleted a *Primary* group needs a
    /// Tally import to respect that too, which a <c>!IsSystemDefined</c> filter here would
    /// silently ignore). Returned together because every caller needs the same
    /// `(CompanyId, IsDeleted)` scope.
    /// </summary>
    /// <summary>Trimmed, non-blank names as a case-insensitive set.</summary>
    private static HashSet<string> Normalize(IEnumerable<string> names) =>
        names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private async Task<DeletedNames> LoadDeletedInErpNamesAsync(Guid companyId, CancellationToken ct)
    {
        var groups = await _db.AccountGroups.IgnoreQueryFilters().AsNoTracking()
            .Where(g => g.CompanyId == companyId && g.IsDeleted).Select(g => g.Name).ToListAsync(ct);
        var ledgers = await _db.Ledgers.IgnoreQueryFilters().AsNoTracking()
            .Where(l => l.CompanyId == companyId && l.IsDeleted).Select(l => l.Name).ToListAsync(ct);
        var items = await _db.StockItems.IgnoreQueryFilters().AsNoTracking()
            .Where(i => i.CompanyId == companyId && i.IsDeleted).Select(i => i.Name).ToListAsync(ct);
        // The deleted names are normalized into sets once, so each later check is a lookup rather
        // than a query.
        return new DeletedNames(Normalize(groups), Normalize(ledgers), Normalize(items));
    }

    /// <summary>
    /// Records that a Tally create/update target matches an ERP row the user deleted from
    /// ERP — the import skips it, but accumulates it for the sync report, so the frontend
    /// surfaces this loudly rather than as just another "skipped" row.
    /// </summary>
    private void NoteDeletedInErp(string category, string name, List<string> warnings)
    {
        // The list is a field of the handler, so it keeps growing across Handle calls on the same
        // instance.
        _deletedInErpSkipped.Add($"{category}: {name.Trim()}");
        warnings.Add($"{category} '{name.Trim()}': deleted in ConnectERP - not re-created from Tally (it is listed as 'Deleted in ERP' in the sync report).");
    }

    /// <summary>
    /// Walks up from the proposed new parent; true if it reaches <paramref name="groupId"/>
    /// (moving the group there would close a loop). The walk is bounded so an already corrupt
    /// tree can't loop forever.
    /// </summary>
    private static bool WouldCreateGroupCycle(Dictionary<Guid, AccountGroup> groups, Guid groupId, Guid newParentId)
    {
        Guid? current = newParentId;
        int steps = 0;
        // The step count stops a corrupt parent chain that already loops from spinning forever. A
        // chain deeper than MasterImportBatchSize is reported as no cycle.
        while (current is { } id && steps++ < MasterImportBatchSize)
        {
            if (id == groupId) return true;
            // A parent id missing from the dictionary ends the walk, so an unknown ancestor counts
            // as no cycle.
            current = groups.TryGetValue(id, out var parent) ? parent.ParentGroupId : null;
        }
        return false;
    }

    /// <summary>
    /// Applies a parent's classification to a moved group and its whole subtree (system groups
    /// are left as they are, but their children are still visited).
    /// </summary>
    private static void ApplyGroupClassification(Dictionary<Guid, AccountGroup> groups, AccountGroup start,
        GroupInfo info, Dictionary<Guid, GroupInfo> groupInfoById)
    {
        var queue = new Queue<AccountGroup>();
        var visited = new HashSet<Guid>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // The visited set guards against a loop already present in the tree, which would
            // otherwise refill the queue forever.
            if (!visited.Add(current.Id)) continue;
            if (!current.IsSystemDefined)
            {
                if (current.Nature != info.Nature || current.NormalBalance != info.NormalBalance)
                    current.Reclassify(info.Nature, info.NormalBalance);
                if (current.AffectsGrossProfit != info.AffectsGrossProfit)
                    current.SetAffectsGrossProfit(info.AffectsGrossProfit);
                // The cached classification is only updated for groups actually reclassified, so a
                // system group keeps its own entry for later ledger lookups.
                groupInfoById[current.Id] = info;
            }
            // Every child is scanned on every dequeue, so a subtree of n groups costs about n
            // times the total number of groups.
            foreach (var child in groups.Values.Where(x => x.ParentGroupId == current.Id))
                queue.Enqueue(child);
        }
    }

    /// <summary>
    /// Account groups form a tree (<see cref="AccountGroup.ParentGroupId"/>), so new groups are
    /// created in several greedy passes — entries whose parent doesn't exist yet just stay
    /// pending rather than being parented to the wrong place.
    /// </summary>
    private async Task<(int Created, int Skipped, int Healed)> ImportGroupsAsync(
        Guid companyId,
        IReadOnlyList<ParsedTallyGroup> parsedGroups,
        Dictionary<string, Guid> existingGroups,
        Dictionary<Guid, GroupInfo> groupInfoById,
        List<string> warnings,
        CancellationToken ct)
    {
        int created = 0, skipped = 0, healed = 0;
        var distinct = parsedGroups
            .Where(g => !string.IsNullOrWhiteSpace(g.Name))
            .GroupBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToList();

        // Groups whose name already exists (this import ran before and created it) are collected
        // separately as *reconcile candidates* rather than just skipped outright: a re-import
        // after Tally's own hierarchy has changed reports the *new* parent, and without
        // reconciling, a corrected export could never be applied on top of an already-imported
        // database. A group that matched but turned out *not* to need any change still counts
        // as `skipped`.
        var pending = new List<ParsedTallyGroup>();
        var toReconcile = new List<ParsedTallyGroup>();
        foreach (var g in distinct)
        {
            // An existing group counts as skipped even when it is reconciled later. Healed is
            // reported as a separate number, so a healed group shows up in both counts.
            if (existingGroups.ContainsKey(g.Name)) { toReconcile.Add(g); skipped++; continue; }
            // A deleted name is checked after Trim but as written otherwise, so the match relies
            // on the set's own comparer from Normalize.
            if (_deletedInErp.Groups.Contains(g.Name.Trim())) { NoteDeletedInErp("Group", g.Name, warnings); skipped++; continue; }
            // Created below — nested (resolving against groups created earlier/already in the
            // database) or, once the loop stops making progress, at top level with a warning.
            pending.Add(g);
        }
        var remaining = new List<ParsedTallyGroup>(pending);
        // Greedy multi-pass: each iteration creates every group whose parent already exists
        // (a previously-imported group, or one created earlier in this same loop).
        while (remaining.Count > 0)
        {
            bool progressed = false;
            for (int i = remaining.Count - 1; i >= 0; i--)
            {
                var g = remaining[i];
                Guid? parentId = null;
                if (!string.IsNullOrWhiteSpace(g.ParentName)
                    && !g.ParentName.Equals("Primary", StringComparison.OrdinalIgnoreCase))
                {
                    // Passes run from the end of the list backwards so RemoveAt(i) never shifts an
                    // entry that this pass has not yet looked at.
                    if (!existingGroups.TryGetValue(g.ParentName, out var pid)) continue; // parent not ready yet
                    parentId = pid;
                }
                if (await CreateGroupAsync(companyId, g, parentId, existingGroups, groupInfoById, warnings, ct)) created++; else skipped++;
                remaining.RemoveAt(i);
                progressed = true;
            }
            // When a full pass creates nothing, every entry still left waits on a parent that will
            // never appear, so looping again would never end.
            if (progressed) continue;

            // Deadlock fallback (a genuine cycle or an orphaned chain) — create whatever's left
            // at root level so nothing is silently lost, and say why.
            foreach (var g in remaining)
            {
                // A group whose parent is "Primary" belongs at the top level anyway, so only the
                // other cases get a warning.
                if (!string.Equals(g.ParentName, "Primary", StringComparison.OrdinalIgnoreCase))
                    warnings.Add($"Group '{g.Name}': parent group '{g.ParentName}' was not found in the import - created as a top-level group.");
                if (await CreateGroupAsync(companyId, g, null, existingGroups, groupInfoById, warnings, ct)) created++; else skipped++;
            }
            // The fallback empties the remaining list, so the loop is left here rather than going
            // round again.
            break;
        }

        // ---- Reconcile groups whose name already existed before this import ran -----------
        // `existingGroups` now includes anything the loop above just created, so a parent-name
        // lookup here also resolves to groups created this same run.
        var trackedGroups = await _db.AccountGroups.Where(x => x.CompanyId == companyId)
            .ToDictionaryAsync(x => x.Id, ct);
        foreach (var g in toReconcile)
        {
            if (!existingGroups.TryGetValue(g.Name, out var existingId)) continue;
            var group = await _db.AccountGroups.FirstOrDefaultAsync(x => x.Id == existingId, ct);
            if (group is null) continue;

            bool changed = false;
            // Parent reconciliation.
            bool wantsTopLevel = string.Equals(g.ParentName?.Trim(), "Primary", StringComparison.OrdinalIgnoreCase);
            // desiredParentId stays null when Tally says "Primary", so hasDesiredParent is the
            // only thing that tells "move to top level" apart from "no usable parent".
            Guid? desiredParentId = null;
            bool hasDesiredParent = false;
            if (wantsTopLevel)
                hasDesiredParent = true;
            else if (!string.IsNullOrWhiteSpace(g.ParentName)
                     && existingGroups.TryGetValue(g.ParentName.Trim(), out var pid)
                     && pid != existingId)
            {
                desiredParentId = pid;
                hasDesiredParent = true;
            }

            if (hasDesiredParent && group.ParentGroupId != desiredParentId)
            {
                // A top-level group is only nested through HealParentFromImport, which this branch
                // also uses for system groups, unless that would close a loop (then the check below
                // warns). Moving an already nested group goes through MoveUnder below, and only for
                // non-system groups.
                if (group.ParentGroupId is null && desiredParentId is { } healParent
                    && !WouldCreateGroupCycle(trackedGroups, existingId, healParent))
                {
                    try
                    {
                        group.HealParentFromImport(healParent);
                        warnings.Add($"Group '{g.Name}': nested under '{g.ParentName}' (was previously top-level) - matches Tally's real structure.");
                        changed = true;
                    }
                    catch (InvalidOperationException) { /* defensive only */ }
                }
                else if (!group.IsSystemDefined)
                {
                    // trackedGroups was loaded before this loop, so a move made earlier in the
                    // same loop is not seen by this check; only the parents stored in the database
                    // when the loop began are walked.
                    if (desiredParentId is { } dp && WouldCreateGroupCycle(trackedGroups, existingId, dp))
                    {
                        warnings.Add($"Group '{g.Name}': Tally moved it under '{g.ParentName}', but that would create a loop in ConnectERP's group tree - left where it is.");
                    }
                    else
                    {
                        Guid? previousParentId = group.ParentGroupId;
                        try
                        {
                            // The previous parent's name is captured before MoveUnder changes
                            // ParentGroupId, so the warning can say where the group came from.
                            string previousParentName = previousParentId is { } previousId && trackedGroups.TryGetValue(previousId, out var p)
                                ? p.Name : "top level";
                            group.MoveUnder(desiredParentId);
                            warnings.Add($"Group '{g.Name}': moved from '{previousParentName}' to '{(desiredParentId is null ? "top level" : g.ParentName!.Trim())}' to match Tally.");
                            changed = true;
                            // Classification only cascades when the new parent's classification is
                            // known; a move to top level leaves the subtree's Nature as it was.
                            if (desiredParentId is { } np2 && groupInfoById.TryGetValue(np2, out var info))
                                ApplyGroupClassification(trackedGroups, group, info, groupInfoById);
                        }
                        catch (InvalidOperationException) { /* can't be a system group — already checked, defensive only */ }
                    }
                }
            }

            // A non-system group still at top level and still classified as Assets (the old
            // default) is reclassified when its name says otherwise; never touches anything a
            // user has already nested under a real parent.
            if (!group.IsSystemDefined && group.ParentGroupId is null
                && group.Nature == GroupNature.Assets && !group.AffectsGrossProfit)
            {
                var inferredNature = InferGroupNature(g);
                if (inferredNature != GroupNature.Assets)
                {
                    // The same rule as DefaultBalance: Assets and Expenses get a debit balance,
                    // and everything else gets a credit balance.
                    bool debitBalance = inferredNature is GroupNature.Assets or GroupNature.Expenses;
                    var inferredBalance = debitBalance ? BalanceType.Debit : BalanceType.Credit;
                    try
                    {
                        group.Reclassify(inferredNature, inferredBalance);
                        groupInfoById[group.Id] = new GroupInfo(inferredNature, inferredBalance, group.AffectsGrossProfit);
                        warnings.Add($"Group '{g.Name}': reclassified as {inferredNature} (was incorrectly defaulted to Assets on an earlier import) - now included in the P&L's Income/Expense totals.");
                        changed = true;
                    }
                    catch (InvalidOperationException) { /* can't be a system group — already checked, defensive only */ }
                }
            }

            // Each changed group is saved on its own, so a failure later in the loop leaves the
            // earlier repairs committed.
            if (changed) { await _db.SaveChangesAsync(ct); healed++; }
        }

        return (created, skipped, healed);
    }

    /// <summary>
    /// Repairs already-imported groups whose nesting contradicts the built-in
    /// <see cref="AccountGroup.MasterGroups"/> seed (a *seed* misconception, not a Tally one —
    /// see <see cref="KnownSeedNestingFixes"/>). Runs before the normal created/skipped pass so a
    /// group re-parented here will *also* be reconciled again below if Tally itself
    /// disagrees. Only ever re-parents a seed-named group that is currently top-level — never
    /// touches an already nested group, so a user's own re-nesting is kept.
    /// </summary>
    private async Task<List<(string child, string parent)>> HealSeedGroupHierarchyAsync(
        Dictionary<string, Guid> existingGroups, CancellationToken ct)
    {
        var healed = new List<(string child, string parent)>();
        bool anySaved = false;
        foreach (var (childName, parentName) in KnownSeedNestingFixes)
        {
            // Both names must already exist in this company, or there is nothing to attach the
            // child to.
            if (!existingGroups.TryGetValue(childName, out var childId) ||
                !existingGroups.TryGetValue(parentName, out var parentId)) continue;
            if (childId == parentId) continue;

            var child = await _db.AccountGroups.FirstOrDefaultAsync(x => x.Id == childId, ct);
            // Only a top-level child is re-parented. Any existing parent is treated as the user's
            // own choice and left alone.
            if (child is null || child.ParentGroupId is not null) continue; // already nested, or gone — never touch
            try
            {
                child.HealParentFromImport(parentId);
                healed.Add((childName, parentName));
                anySaved = true;
            }
            catch (InvalidOperationException) { /* defensive only */ }
        }

        // A single save covers all seed fixes, and it is skipped entirely when nothing changed.
        if (anySaved) await _db.SaveChangesAsync(ct);
        return healed;
    }

    private async Task<bool> CreateGroupAsync(Guid companyId, ParsedTallyGroup g, Guid? parentId,
        Dictionary<string, Guid> existingGroups, Dictionary<Guid, GroupInfo> groupInfoById,
        List<string> warnings, CancellationToken ct)
    {
        try
        {
            // Inherit classification from the group's *immediate* parent when that is known.
            GroupNature nature;
            BalanceType normalBalance;
            bool affectsGrossProfit;
            // The classification is inherited only from a parent already known in groupInfoById. A
            // parent created with unknown info falls back to inference from the group's own name.
            if (parentId is { } pid && groupInfoById.TryGetValue(pid, out var parentInfo))
                (nature, normalBalance, affectsGrossProfit) = parentInfo;
            else
            {
                // No known parent — derive from the group's own name instead.
                nature = InferGroupNature(g);
                normalBalance = nature is GroupNature.Assets or GroupNature.Expenses
                    ? BalanceType.Debit : BalanceType.Credit;
                affectsGrossProfit = false;
            }

            var result = await _sender.Send(new CreateAccountGroupCommand(
                companyId, g.Name, parentId, nature, normalBalance, affectsGrossProfit), ct);
            // The new name and id are recorded straight away so that later passes can resolve
            // children of this group as their parent.
            existingGroups[g.Name] = result.Id;
            groupInfoById[result.Id] = new GroupInfo(nature, normalBalance, affectsGrossProfit);
            return true;
        }
        catch (ConflictException) { return false; } // raced with a concurrent import/manual entry
        catch (Exception ex)
        {
            warnings.Add($"Group '{g.Name}': {DescribeValidationFailure(ex)}");
            return false;
        }
    }
}
