using System.Text.RegularExpressions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.TallyImport;

/// <summary>
/// Keeps the TallyGuid columns - and the names - in step with what is actually in Tally.
/// </summary>
public static class TallyMasterGuids
{
    /// <summary>Longest value accepted as a Tally GUID.</summary>
    public const int MaxLength = 64;

    /// <summary>
    /// GUID as it arrives, or null when absent or too long to be one.
    /// </summary>
    public static string? Clean(string? raw)
    {
        var trimmed = raw?.Trim();
        // Blank input and values over 64 characters both give null, so callers only ever store a
        // trimmed non-empty GUID.
        return string.IsNullOrEmpty(trimmed) || trimmed.Length > MaxLength ? null : trimmed;
    }

    /// <summary>
    /// Example: "  Cash   in\tHand " becomes "Cash in Hand". A null name becomes "".
    /// </summary>
    private static string Norm(string name) => Regex.Replace((name ?? string.Empty).Trim(), @"\s+", " ");

    // ------------------------------------------------------------------ kinds

    /// <summary>
    /// What reconciliation needs to know about a master type: how to read and name its rows,
    /// where the guid lives, and the longest name the column holds.
    /// </summary>
    public sealed record MasterKind<TEntity>(
        string Label,
        int MaxNameLength,
        Func<TEntity, string> GetName,
        Func<TEntity, string?> GetGuid,
        Action<TEntity, string> Rename,
        Action<TEntity, string> SetGuid,
        Func<TEntity, bool>? IsProtected = null)
        where TEntity : class;

    /// <summary>
    /// Group, ledger and stock item names are capped at 200 characters and stock group names at
    /// 100. Reconcile refuses Tally renames longer than these.
    /// </summary>
    private static readonly MasterKind<AccountGroup> GroupKind = new(
        Label: "Group",
        MaxNameLength: 200,
        GetName: g => g.Name,
        GetGuid: g => g.TallyGuid,
        Rename: (g, n) => g.Rename(n),
        SetGuid: (g, v) => g.SetTallyGuid(v),
        IsProtected: g => g.IsSystemDefined);

    private static readonly MasterKind<Ledger> LedgerKind = new(
        Label: "Ledger",
        MaxNameLength: 200,
        GetName: l => l.Name,
        GetGuid: l => l.TallyGuid,
        Rename: (l, n) => l.Rename(n),
        SetGuid: (l, v) => l.SetTallyGuid(v),
        // Reserved ledgers (profit and loss, importer clearing) keep the names their own code paths give them.
        IsProtected: l => ReservedLedgers.IsProfitAndLoss(l.Name) || ReservedLedgers.IsImporterClearingLedger(l.Name));

    private static readonly MasterKind<StockItemGroup> StockGroupKind = new(
        Label: "Stock group",
        MaxNameLength: 100,
        GetName: g => g.Name,
        GetGuid: g => g.TallyGuid,
        Rename: (g, n) => g.Rename(n),
        SetGuid: (g, v) => g.SetTallyGuid(v),
        IsProtected: null);

    private static readonly MasterKind<StockItem> StockItemKind = new(
        Label: "Stock item",
        MaxNameLength: 200,
        GetName: i => i.Name,
        GetGuid: i => i.TallyGuid,
        Rename: (i, n) => i.Rename(n),
        SetGuid: (i, v) => i.SetTallyGuid(v),
        IsProtected: null);

    // ------------------------------------------------------------- reconcile

    public sealed record ReconcileResult(int Linked, IReadOnlyList<string> Renamed);

    /// <summary>
    /// Makes ERP names and GUIDs agree with Tally for one kind of master.
    /// <para>
    /// An ERP record without a known Tally GUID whose name matches a Tally object takes that
    /// object's GUID. When renaming is allowed, a record found by GUID whose name differs from
    /// Tally's takes Tally's name, unless it is protected, the name is too long, another record
    /// holds the name, or a deleted record still holds it; each skip is reported as a warning.
    /// </para>
    /// </summary>
    public static ReconcileResult Reconcile<TEntity>(
        MasterKind<TEntity> kind,
        IReadOnlyCollection<TEntity> erp,
        ISet<string> lockedNames,
        IEnumerable<(string Name, string? TallyGuid)> tally,
        bool allowRename,
        List<string> warnings)
        where TEntity : class
    {
        var renamed = new List<string>();

        // 1) Tally objects with a GUID and a name. A GUID listed twice is paired with its
        //    first name only.
        var pairs = new List<(string Name, string Guid)>();
        // Case-insensitive, so "ABC" and "abc" count as the same GUID. The set is reused in step 2
        // to test whether a held GUID is still live in Tally.
        var seenGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, guid) in tally)
        {
            // Entries with a null GUID or a blank name cannot be matched and are left out.
            if (guid is not null && !string.IsNullOrWhiteSpace(name) && seenGuids.Add(guid))
                pairs.Add((name.Trim(), guid));
        }
        // With no usable Tally pairs there is nothing to link or rename.
        if (pairs.Count == 0)
            return new ReconcileResult(0, renamed);

        var byName = new Dictionary<string, TEntity>(StringComparer.OrdinalIgnoreCase);
        var byGuid = new Dictionary<string, TEntity>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in erp)
        {
            // Keys are trimmed, with whitespace runs collapsed, and compared ignoring case. When
            // two rows share a key, only the first is kept.
            byName.TryAdd(Norm(kind.GetName(row)), row);
            var g = kind.GetGuid(row);
            if (g is not null) byGuid.TryAdd(g, row);
        }

        // 2) Link. A record whose name matches a Tally object takes its GUID, unless the GUID is
        //    already held or the record is tied to another Tally object.
        var linked = 0;
        var owners = new HashSet<TEntity>(ReferenceEqualityComparer.Instance);
        foreach (var (tallyName, guid) in pairs)
        {
            // A Tally object that some ERP record already carries is never given to a second
            // record by name.
            if (byGuid.ContainsKey(guid)) continue;
            if (!byName.TryGetValue(Norm(tallyName), out var claim)) continue;
            var held = kind.GetGuid(claim);
            // seenGuids holds every Tally GUID in this import. A record already carrying one of
            // them stays with that object. A GUID Tally no longer lists may be replaced.
            if (held is not null && seenGuids.Contains(held)) continue; // already tied to another Tally object
            kind.SetGuid(claim, guid);
            byGuid[guid] = claim;
            owners.Add(claim);
            linked++;
        }

        // 3) Renames: a record found by GUID whose name differs from Tally's takes Tally's name.
        //    Records linked just now already match by name.
        if (!allowRename)
            return new ReconcileResult(linked, renamed);

        var drifted = new List<(TEntity Row, string TallyName)>();
        foreach (var (tallyName, guid) in pairs)
        {
            byGuid.TryGetValue(guid, out var row);
            // Rows linked in step 2 are skipped: their normalised name already matches Tally's.
            if (row is null || owners.Contains(row)) continue;
            // Ordinal compare on the raw trimmed name, so a change only in case or inner spacing
            // still counts as a rename.
            if (string.Equals(kind.GetName(row).Trim(), tallyName, StringComparison.Ordinal)) continue;
            drifted.Add((row, tallyName));
        }

        // Passes repeat while something moved: a rename may free the name another record is
        // waiting for. What cannot move is reported rather than half-applied.
        var index = byName;
        var progress = true;
        // Each pass either moves at least one row or ends the loop, so the loop runs at most once
        // per drifted entry.
        while (drifted.Count > 0 && progress)
        {
            progress = false;
            // Walking backwards lets RemoveAt drop the current entry without skipping the next
            // one.
            for (var i = drifted.Count - 1; i >= 0; i--)
            {
                var (row, tallyName) = drifted[i];
                var current = kind.GetName(row);
                // Protected rows are dropped without a warning, so system-defined groups and
                // reserved ledgers keep their names with nothing reported.
                if (kind.IsProtected?.Invoke(row) == true)
                {
                    drifted.RemoveAt(i);
                    continue;
                }
                if (tallyName.Length > kind.MaxNameLength)
                {
                    warnings.Add($"{kind.Label} '{current}': Tally renamed it to '{tallyName}', which is longer than " +
                        $"ConnectERP allows ({kind.MaxNameLength} characters) - not renamed.");
                    drifted.RemoveAt(i);
                    continue;
                }

                var key = Norm(tallyName);
                // Waiting here is what the repeat passes are for. If the occupant renames away
                // later, this row moves on the next pass; if nothing moves, the row falls through
                // to the duplicate warning below.
                if (index.TryGetValue(key, out var occupant) && !ReferenceEquals(occupant, row))
                    continue; // the occupant repositions (or is reported) when the loop reaches it

                if (lockedNames.Contains(key))
                {
                    // Never hand a retired ERP record's name to another master.
                    warnings.Add($"{kind.Label} '{current}': Tally renamed it to '{tallyName}', but a deleted " +
                        $"ConnectERP {kind.Label.ToLowerInvariant()} still holds that name - not renamed.");
                    drifted.RemoveAt(i);
                    continue;
                }

                // Vacate this record's current key only while it still points at this record.
                var ownKey = Norm(current);
                // Guard on the holder because byName kept only the first row per normalised name:
                // removing a key another row holds would let a later rename take a name that is
                // still in use.
                if (index.TryGetValue(ownKey, out var holder) && ReferenceEquals(holder, row))
                    index.Remove(ownKey);

                kind.Rename(row, tallyName);
                index[key] = row;
                renamed.Add($"{kind.Label}: {current.Trim()} -> {tallyName}");
                drifted.RemoveAt(i);
                progress = true;
            }
        }

        // Whatever is left waits for a name another record still holds; report it.
        foreach (var (row, tallyName) in drifted)
        {
            warnings.Add($"{kind.Label} '{kind.GetName(row)}': Tally renamed it to '{tallyName}', but ConnectERP already " +
                $"has a different {kind.Label.ToLowerInvariant()} with that name - not renamed (resolve the duplicate, then sync again).");
        }

        return new ReconcileResult(linked, renamed);
    }

    /// <summary>
    /// Number of parsed records that carry a GUID.
    /// </summary>
    public static int CountWithGuid(ParsedTallyMasters parsed) =>
        parsed.Groups.Count(g => g.TallyGuid is not null)
        + parsed.Ledgers.Count(l => l.TallyGuid is not null)
        + (parsed.StockGroups?.Count(g => g.TallyGuid is not null) ?? 0)
        + parsed.StockItems.Count(i => i.TallyGuid is not null);

    /// <summary>
    /// Normalised like the index keys, so a lookup with Norm(tallyName) finds names that differ
    /// only in spacing or case.
    /// </summary>
    private static HashSet<string> LockedSet(IEnumerable<string> names) =>
        new(names.Select(Norm), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reconciles the groups, ledgers, stock groups and stock items of one company and saves the changes.
    /// </summary>
    public static async Task<(int Linked, List<string> Renamed)> ReconcileAllAsync(
        IApplicationDbContext db, Guid companyId,
        ParsedTallyMasters parsed, bool allowRename,
        List<string> warnings, CancellationToken ct)
    {
        var linked = 0;
        var renamed = new List<string>();

        async Task Pass<TEntity>(MasterKind<TEntity> kind, IQueryable<TEntity> tracked,
                                 IQueryable<string> deletedNames, IEnumerable<(string, string?)> tally)
            where TEntity : class
        {
            var tallyList = tally.ToList();
            // Skips the database entirely when this kind has no GUID-tagged Tally rows.
            if (tallyList.All(t => t.Item2 is null)) return;

            var rows = await tracked.ToListAsync(ct);
            // Deleted names are loaded only when renames are allowed. Without renames Reconcile
            // never reads the locked set.
            var locked = allowRename
                ? LockedSet(await deletedNames.ToListAsync(ct))
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = Reconcile(kind, rows, locked, tallyList, allowRename, warnings);
            linked += result.Linked;
            renamed.AddRange(result.Renamed);
            // Each kind is saved before the next kind loads, so a later kind's queries see the
            // earlier changes.
            if (db.ChangeTracker.HasChanges()) await db.SaveChangesAsync(ct);
        }

        // Groups run first and stock groups before stock items. Each call awaits the previous one,
        // and the shared db context is never used concurrently.
        await Pass(GroupKind, db.AccountGroups.Where(g => g.CompanyId == companyId),
            db.AccountGroups.IgnoreQueryFilters().AsNoTracking().Where(g => g.CompanyId == companyId && g.IsDeleted)
                .Select(g => g.Name),
            parsed.Groups.Select(g => (g.Name, g.TallyGuid)));

        await Pass(LedgerKind, db.Ledgers.Where(l => l.CompanyId == companyId),
            db.Ledgers.IgnoreQueryFilters().AsNoTracking().Where(l => l.CompanyId == companyId && l.IsDeleted)
                .Select(l => l.Name),
            parsed.Ledgers.Select(l => (l.Name, l.TallyGuid)));

        await Pass(StockGroupKind, db.StockItemGroups.Where(g => g.CompanyId == companyId),
            db.StockItemGroups.IgnoreQueryFilters().AsNoTracking().Where(g => g.CompanyId == companyId && g.IsDeleted)
                .Select(g => g.Name),
            (parsed.StockGroups ?? Array.Empty<ParsedTallyStockItemGroup>()).Select(g => (g.Name, g.TallyGuid)));

        await Pass(StockItemKind, db.StockItems.Where(i => i.CompanyId == companyId),
            db.StockItems.IgnoreQueryFilters().AsNoTracking().Where(i => i.CompanyId == companyId && i.IsDeleted)
                .Select(i => i.Name),
            parsed.StockItems.Select(i => (i.Name, i.TallyGuid)));

        // Pass saves after each kind, so this final save runs only if something is still pending.
        if (db.ChangeTracker.HasChanges()) await db.SaveChangesAsync(ct);

        return (linked, renamed);
    }

    /// <summary>
    /// Tally names whose GUID belongs to a soft-deleted ERP record that still carries its own
    /// name (not a " [removed " tombstone).
    /// </summary>
    public static async Task<(HashSet<string> Groups, HashSet<string> Ledgers, HashSet<string> StockItemGroups)>
        FindDeletedByGuidAsync(IApplicationDbContext db, Guid companyId,
            ParsedTallyMasters parsed, CancellationToken ct)
    {
        async Task<HashSet<string>> Intersect(IQueryable<string> deletedGuids,
                                              IEnumerable<(string Name, string? Guid)> tally)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var tallyList = tally.Where(t => t.Guid is not null).ToList();
            if (tallyList.Count == 0) return result;

            // Case-insensitive, to match how GUIDs are compared everywhere else in this class.
            var deleted = new HashSet<string>(
                await deletedGuids.Where(g => g != null).Select(g => g!).ToListAsync(ct),
                StringComparer.OrdinalIgnoreCase);
            foreach (var (name, guid) in tallyList)
                if (deleted.Contains(guid!)) result.Add(name.Trim());
            return result;
        }

        // StockItemGroup deletions are not queried: the third set comes from deleted stock items
        // checked against parsed stock items.
        return (
            await Intersect(
                db.AccountGroups.IgnoreQueryFilters().AsNoTracking()
                    .Where(g => g.CompanyId == companyId && g.IsDeleted && g.TallyGuid != null && !g.Name.Contains(" [removed "))
                    .Select(g => g.TallyGuid!),
                parsed.Groups.Select(g => (g.Name, g.TallyGuid))),
            await Intersect(
                db.Ledgers.IgnoreQueryFilters().AsNoTracking()
                    .Where(l => l.CompanyId == companyId && l.IsDeleted && l.TallyGuid != null && !l.Name.Contains(" [removed "))
                    .Select(l => l.TallyGuid!),
                parsed.Ledgers.Select(l => (l.Name, l.TallyGuid))),
            await Intersect(
                db.StockItems.IgnoreQueryFilters().AsNoTracking()
                    .Where(i => i.CompanyId == companyId && i.IsDeleted && i.TallyGuid != null && !i.Name.Contains(" [removed "))
                    .Select(i => i.TallyGuid!),
                parsed.StockItems.Select(i => (i.Name, i.TallyGuid))));
    }

    // -------------------------------------------------------- name alignment

    /// <summary>
    /// Returns the parsed masters with every GUID-tagged name replaced by the name the ERP record
    /// with that GUID carries; parent and stock-group references follow the renamed groups.
    /// </summary>
    public static async Task<ParsedTallyMasters> AlignNamesToErpAsync(
        IApplicationDbContext db, Guid companyId,
        ParsedTallyMasters parsed, CancellationToken ct)
    {
        // When nothing carries a GUID, the same instance is returned unchanged and no query runs.
        if (CountWithGuid(parsed) == 0)
            return parsed;

        async Task<Dictionary<string, string>> NamesByGuidAsync(IQueryable<(string Name, string? Guid)> rows)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, guid) in await rows.ToListAsync(ct))
                if (guid is not null) map.TryAdd(guid, name);
            return map;
        }

        // Only live records are queried here (no IgnoreQueryFilters), so names of deleted records
        // are never applied.
        var groupNames = await NamesByGuidAsync(db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId && g.TallyGuid != null)
            .Select(g => new ValueTuple<string, string?>(g.Name, g.TallyGuid)));
        var ledgerNames = await NamesByGuidAsync(db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId && l.TallyGuid != null)
            .Select(l => new ValueTuple<string, string?>(l.Name, l.TallyGuid)));
        var stockGroupNames = await NamesByGuidAsync(db.StockItemGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId && g.TallyGuid != null)
            .Select(g => new ValueTuple<string, string?>(g.Name, g.TallyGuid)));
        var itemNames = await NamesByGuidAsync(db.StockItems.AsNoTracking()
            .Where(i => i.CompanyId == companyId && i.TallyGuid != null)
            .Select(i => new ValueTuple<string, string?>(i.Name, i.TallyGuid)));

        var groupRenames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in parsed.Groups)
        {
            // Only groups whose normalised name really differs are added, so parent references to
            // unchanged groups pass through untouched.
            if (g.TallyGuid is not null && groupNames.TryGetValue(g.TallyGuid, out var erpName)
                && !string.Equals(Norm(erpName), Norm(g.Name), StringComparison.Ordinal))
                groupRenames[Norm(g.Name)] = erpName;
        }

        var stockGroupRenames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in parsed.StockGroups ?? Array.Empty<ParsedTallyStockItemGroup>())
        {
            if (g.TallyGuid is not null && stockGroupNames.TryGetValue(g.TallyGuid, out var erpName)
                && !string.Equals(Norm(erpName), Norm(g.Name), StringComparison.Ordinal))
                stockGroupRenames[Norm(g.Name)] = erpName;
        }

        // The parsed data is not mutated. New records are built with `with`, and a null
        // StockGroups list stays null.
        return parsed with
        {
            Groups = parsed.Groups
                .Select(g => g with
                {
                    Name = ErpNameOf(g.Name, g.TallyGuid, groupNames),
                    ParentName = ApplyRename(g.ParentName, groupRenames)
                })
                .ToList(),
            Ledgers = parsed.Ledgers
                .Select(l => l with
                {
                    Name = ErpNameOf(l.Name, l.TallyGuid, ledgerNames),
                    ParentGroupName = ApplyRename(l.ParentGroupName, groupRenames)
                })
                .ToList(),
            StockGroups = parsed.StockGroups?
                .Select(g => g with
                {
                    Name = ErpNameOf(g.Name, g.TallyGuid, stockGroupNames),
                    ParentName = ApplyRename(g.ParentName, stockGroupRenames)
                })
                .ToList(),
            StockItems = parsed.StockItems
                .Select(i => i with
                {
                    Name = ErpNameOf(i.Name, i.TallyGuid, itemNames),
                    StockGroupName = ApplyRename(i.StockGroupName, stockGroupRenames)
                })
                .ToList()
        };
    }

    /// <summary>The name a rename map gives <paramref name="name"/>, or the name itself.</summary>
    internal static string? ApplyRename(string? name, Dictionary<string, string> map)
    {
        // Lookup goes through Norm, so references that differ from the map key only in spacing or
        // case are renamed too.
        if (name is null || !map.TryGetValue(Norm(name), out var renamedTo))
            return name;
        return renamedTo;
    }

    /// <summary>The ERP name of the record carrying <paramref name="guid"/>, or the name itself.</summary>
    internal static string ErpNameOf(string name, string? guid, Dictionary<string, string> erpNames)
    {
        // A name with no GUID, or a GUID no ERP record carries, keeps its Tally name.
        if (guid is null || !erpNames.TryGetValue(guid, out var erpName))
            return name;
        return erpName;
    }
}
