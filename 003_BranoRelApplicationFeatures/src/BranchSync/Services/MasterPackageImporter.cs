/*
 * Compares a catalogue package from HQ with this company's units, stock groups, stock categories,
 * stock items and ledgers, and either reports the outcome row by row or applies it. Both paths
 * begin with LoadAsync, which builds name-keyed (and part-keyed) lookups of the company's masters.
 * PreviewAsync only reads those lookups. ImportAsync walks the package in a fixed order: units,
 * groups, categories, items, ledgers, then messaging keys. It adds each new master to the lookups
 * as it goes, so later sections and repeated rows can find it. All changes are written by one
 * SaveChangesAsync at the end.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Services;

/// <summary>
/// Merges an HQ catalogue into the caller's own company. Masters
/// are matched by name, HQ wins on conflict (a branch pulling HQ
/// means to agree with HQ).
///
/// Nothing is deleted and nothing is created twice: an existing
/// master stays put and its id is preserved; a master that exists
/// here but is missing on HQ is left alone.
///
/// Stock items are matched by part number when HQ has one, because
/// parts are renamed constantly and name-matching would duplicate
/// them. Otherwise by name.
/// </summary>
public sealed class MasterPackageImporter
{
    /// <summary>
    /// Every query and every new master is scoped to this context and company; nothing here reads
    /// or writes another company's rows.
    /// </summary>
    private readonly IApplicationDbContext _db;
    /// <summary>
    /// Stamped on every entity created by ImportAsync and used to filter every lookup in LoadAsync.
    /// </summary>
    private readonly Guid _companyId;

    public MasterPackageImporter(IApplicationDbContext db, Guid companyId)
    {
        _db = db;
        _companyId = companyId;
    }

    /// <summary>
    /// What a pull would do per master - <c>new / updated /
    /// unchanged / skipped</c> - with a reason for each row. Reads
    /// only; nothing is written.
    ///
    /// The classification mirrors <see cref="ImportAsync"/>, with one
    /// caveat: a stock group or category whose HQ code differs is
    /// counted as an update even where that code is held by another
    /// master here, which a pull would keep and warn about instead.
    /// </summary>
    public async Task<IReadOnlyList<MasterImportPreviewRow>> PreviewAsync(
        MasterPackagePayload payload, CancellationToken ct)
    {
        // Uses the same lookups as ImportAsync, but nothing is added to them or to the context, so
        // the rows describe each package entry against the company as it stands now.
        var state = await LoadAsync(ct);
        var rows = new List<MasterImportPreviewRow>();

        // A known unit symbol is reported as unchanged even if its name or decimal places differ,
        // because ImportAsync never edits an existing unit.
        foreach (var m in payload.Units)
            rows.Add(new MasterImportPreviewRow("Unit", m.Symbol,
                state.Units.ContainsKey(SyncJson.NameKey(m.Symbol))
                    ? MasterImportAction.Unchanged : MasterImportAction.New,
                m.Name));

        foreach (var m in payload.StockGroups)
        {
            // Empty for a root master, so Join drops it from the reason text.
            var where = m.ParentName is null ? string.Empty : "under " + m.ParentName;
            if (!state.Groups.TryGetValue(SyncJson.NameKey(m.Name), out var existing))
            {
                rows.Add(new MasterImportPreviewRow("Stock group", m.Name,
                    MasterImportAction.New, Join(CodeText(m.Code), where)));
                continue;
            }
            // An existing master with no HQ code, or with the same code number, is unchanged.
            // Parent differences are not reported, matching ImportAsync, which never re-parents.
            var codeChange = CodeChange(existing.Code, m.Code);
            rows.Add(new MasterImportPreviewRow("Stock group", m.Name,
                codeChange is null ? MasterImportAction.Unchanged : MasterImportAction.Update,
                codeChange ?? where));
        }

        foreach (var m in payload.StockCategories)
        {
            var where = m.ParentName is null ? string.Empty : "under " + m.ParentName;
            if (!state.Categories.TryGetValue(SyncJson.NameKey(m.Name), out var existing))
            {
                rows.Add(new MasterImportPreviewRow("Stock category", m.Name,
                    MasterImportAction.New, Join(CodeText(m.Code), where)));
                continue;
            }
            var codeChange = CodeChange(existing.Code, m.Code);
            rows.Add(new MasterImportPreviewRow("Stock category", m.Name,
                codeChange is null ? MasterImportAction.Unchanged : MasterImportAction.Update,
                codeChange ?? where));
        }

        foreach (var m in payload.StockItems)
        {
            // Found by part number first, then by name, exactly as ImportAsync matches.
            var existing = FindItem(state, m);
            if (existing is null)
            {
                rows.Add(new MasterImportPreviewRow("Stock item", m.Name, MasterImportAction.New,
                    $"{m.UnitSymbol} · sale {m.SalesRate:0.##} · purchase {m.PurchaseRate:0.##}"));
                continue;
            }
            var changes = ItemChanges(existing, m, state);
            rows.Add(new MasterImportPreviewRow("Stock item", m.Name,
                changes.Count == 0 ? MasterImportAction.Unchanged : MasterImportAction.Update,
                string.Join("; ", changes)));
        }

        foreach (var m in payload.Ledgers)
        {
            // A ledger whose account group is missing here is reported as skipped. Account groups
            // are never created by a pull, so no later step can supply the group.
            if (!state.AccountGroups.ContainsKey(SyncJson.NameKey(m.GroupName)))
            {
                rows.Add(new MasterImportPreviewRow("Ledger", m.Name, MasterImportAction.Skip,
                    $"group '{m.GroupName}' does not exist here"));
                continue;
            }
            if (!state.Ledgers.TryGetValue(SyncJson.NameKey(m.Name), out var existing))
            {
                rows.Add(new MasterImportPreviewRow("Ledger", m.Name, MasterImportAction.New,
                    "under " + m.GroupName));
                continue;
            }
            var changes = LedgerChanges(existing, m, state);
            rows.Add(new MasterImportPreviewRow("Ledger", m.Name,
                changes.Count == 0 ? MasterImportAction.Unchanged : MasterImportAction.Update,
                string.Join("; ", changes)));
        }

        return rows;
    }

    public async Task<MasterImportResult> ImportAsync(MasterPackagePayload payload, CancellationToken ct)
    {
        // The lookups double as the working set for this pull. Each section adds the masters it
        // creates, so the items section can see groups and categories created just before it in
        // the same pass.
        var state = await LoadAsync(ct);
        var created = 0; var updated = 0; var unchanged = 0; var skipped = 0;
        var warnings = new List<string>();

        // ---- Units ----
        foreach (var m in payload.Units)
        {
            var key = SyncJson.NameKey(m.Symbol);
            // An existing unit is never edited. A repeated symbol later in the package hits the
            // entry added below and counts as unchanged.
            if (state.Units.ContainsKey(key)) { unchanged++; continue; }
            var unit = new UnitOfMeasure(_companyId, m.Symbol.Trim(),
                string.IsNullOrWhiteSpace(m.Name) ? m.Symbol.Trim() : m.Name.Trim(), m.DecimalPlaces);
            _db.Units.Add(unit);
            state.Units[key] = unit;
            created++;
        }

        // ---- Stock groups ----
        foreach (var m in payload.StockGroups)
        {
            var key = SyncJson.NameKey(m.Name);
            // Normalises HQ's code through its number, so a code that yields no number is treated
            // as no code at all.
            var code = MasterCodes.NumberOf(m.Code) is { } n ? MasterCodes.Format(n) : null;

            if (state.Groups.TryGetValue(key, out var existing))
            {
                // HQ wins on conflict. Another master here holding the
                // code is left alone.
                if (CodeChange(existing.Code, code) is null)
                {
                    unchanged++;
                    continue;
                }
                // The group's own id is excluded so that its current code does not count as a
                // clash with itself.
                if (CodeFree(state.Groups.Values.Select(x => (x.Id, x.Code)), code, existing.Id))
                {
                    existing.SetCode(code);
                    updated++;
                }
                else
                {
                    // Every barcode already printed under the old code
                    // must keep resolving, so the master keeps it.
                    warnings.Add($"Stock group '{existing.Name}': HQ code {code} is used by another group here - kept {existing.Code}. "
                                 + "Barcodes made here for it will differ from HQ's.");
                    unchanged++;
                }
                continue;
            }

            // The parent is found only if it already exists here or appeared earlier in this
            // package. A parent listed after its child is not in the lookup yet, so the child gets
            // no parent.
            var parent = m.ParentName is not null && state.Groups.TryGetValue(SyncJson.NameKey(m.ParentName), out var pg) ? pg : null;
            // Take an HQ code only when it is free here. Re-coding a
            // local group to free up HQ's code would rewrite barcodes
            // already printed against it.
            var clearCode = code is not null && CodeFree(state.Groups.Values.Select(x => (x.Id, x.Code)), code, null)
                ? code : null;
            if (code is not null && clearCode is null)
                warnings.Add($"Stock group '{m.Name.Trim()}': HQ code {code} is used by another group here - a new code is given.");
            // clearCode is null when HQ sent no usable code or the code is taken; the constructor
            // receives null in both cases.
            var group = new StockItemGroup(_companyId, m.Name.Trim(), parent?.Id, clearCode);
            _db.StockItemGroups.Add(group);
            // Registered under HQ's name key, so items and later child groups in this pass resolve
            // to it.
            state.Groups[key] = group;
            created++;
        }

        // ---- Stock categories ----
        foreach (var m in payload.StockCategories)
        {
            var key = SyncJson.NameKey(m.Name);
            var code = MasterCodes.NumberOf(m.Code) is { } n ? MasterCodes.Format(n) : null;
            if (state.Categories.TryGetValue(key, out var existing))
            {
                if (CodeChange(existing.Code, code) is null) { unchanged++; continue; }
                if (CodeFree(state.Categories.Values.Select(x => (x.Id, x.Code)), code, existing.Id))
                {
                    existing.SetCode(code);
                    updated++;
                }
                else
                {
                    // Same rule as stock groups.
                    warnings.Add($"Stock category '{existing.Name}': HQ code {code} is used by another category here - kept {existing.Code}.");
                    unchanged++;
                }
                continue;
            }
            // The same parent-ordering rule as stock groups applies: the parent must exist here or
            // come earlier in the package.
            var parent = m.ParentName is not null && state.Categories.TryGetValue(SyncJson.NameKey(m.ParentName), out var pc) ? pc : null;
            var clearCode = code is not null && CodeFree(state.Categories.Values.Select(x => (x.Id, x.Code)), code, null)
                ? code : null;
            if (code is not null && clearCode is null)
                warnings.Add($"Stock category '{m.Name.Trim()}': HQ code {code} is used by another category here - a new code is given.");
            var category = new StockCategory(_companyId, m.Name.Trim(), clearCode,
                parent?.Id, string.IsNullOrWhiteSpace(m.ProductType) ? null : m.ProductType.Trim());
            _db.StockCategories.Add(category);
            state.Categories[key] = category;
            created++;
        }

        // ---- Stock items ----
        foreach (var m in payload.StockItems)
        {
            // Resolved from the lookups, which already include groups and categories created
            // above. A name that cannot be resolved leaves the reference null, and the item's
            // current assignment is kept.
            var group = m.GroupName is not null && state.Groups.TryGetValue(SyncJson.NameKey(m.GroupName), out var gg) ? gg : null;
            var category = m.CategoryName is not null && state.Categories.TryGetValue(SyncJson.NameKey(m.CategoryName), out var cc) ? cc : null;

            var existing = FindItem(state, m);
            if (existing is null)
            {
                // The units list carries the master itself; this is the
                // fallback for a package sent unfiltered.
                if (!state.Units.TryGetValue(SyncJson.NameKey(m.UnitSymbol), out var unit))
                {
                    // Creates a fallback unit whose name is the symbol, with zero decimal places.
                    // It is stored in the lookup so later items with the same symbol reuse it.
                    unit = new UnitOfMeasure(_companyId, m.UnitSymbol.Trim(), m.UnitSymbol.Trim(), 0);
                    _db.Units.Add(unit);
                    state.Units[SyncJson.NameKey(m.UnitSymbol)] = unit;
                }
                var item = new StockItem(_companyId, m.Name.Trim(), unit.Id,
                    Math.Max(0, m.SalesRate), Math.Max(0, m.PurchaseRate),
                    0, 0, m.HsnCode, m.GstRatePercent, m.Aliases,
                    m.PartNumber, m.Barcode, itemGroupId: group?.Id);
                if (!m.IsActive) item.Deactivate();
                if (category is not null) item.SetCategory(category.Id, category.Name);
                _db.StockItems.Add(item);
                // Indexed by both keys so that a later package row with the same name or part
                // number updates this item instead of creating a second one.
                state.ItemsByName[SyncJson.NameKey(item.Name)] = item;
                if (!string.IsNullOrWhiteSpace(item.PartNumber)) state.ItemsByPart[SyncJson.NameKey(item.PartNumber)] = item;
                created++;
                continue;
            }

            // Any single difference leads to every setter below being applied, so all described
            // fields end up equal to HQ's values, not only the ones listed.
            var changes = ItemChanges(existing, m, state);
            if (changes.Count == 0) { unchanged++; continue; }

            // Don't touch the stock itself - HQ masters describe an
            // item, not how much is on the shelf.
            if (!string.Equals(existing.Name, m.Name.Trim(), StringComparison.Ordinal)) existing.Rename(m.Name.Trim());
            existing.SetRates(Math.Max(0, m.SalesRate), Math.Max(0, m.PurchaseRate));
            existing.SetTaxDetails(m.HsnCode, m.GstRatePercent);
            // Overwrites the part number too. An item matched by name, because HQ's part number
            // was unknown here, takes HQ's part number.
            existing.SetIdentifiers(m.Aliases, m.PartNumber, m.Barcode);
            if (group is not null) existing.SetItemGroup(group.Id);
            if (category is not null && existing.StockCategoryId != category.Id)
                existing.SetCategory(category.Id, category.Name);
            // The active flag follows HQ in both directions.
            if (m.IsActive) existing.Activate(); else existing.Deactivate();
            updated++;
        }

        // ---- Ledgers ----
        foreach (var m in payload.Ledgers)
        {
            if (!state.AccountGroups.TryGetValue(SyncJson.NameKey(m.GroupName), out var ag))
            {
                warnings.Add($"Ledger '{m.Name}' skipped: account group '{m.GroupName}' does not exist in this company.");
                skipped++;
                continue;
            }
            var key = SyncJson.NameKey(m.Name);
            if (!state.Ledgers.TryGetValue(key, out var existing))
            {
                // A new ledger starts at zero and takes the account group's normal balance.
                var ledger = new Ledger(_companyId, m.Name.Trim(), ag.Id, 0, ag.NormalBalance);
                ApplyLedger(ledger, m);
                _db.Ledgers.Add(ledger);
                state.Ledgers[key] = ledger;
                created++;
                continue;
            }
            // Compared before moving, so a ledger that only differs by group still counts as
            // updated.
            if (LedgerChanges(existing, m, state).Count == 0) { unchanged++; continue; }
            if (existing.AccountGroupId != ag.Id) existing.MoveToGroup(ag.Id);
            ApplyLedger(existing, m);
            updated++;
        }

        // A branch that is connected to HQ also adopts the messaging
        // keys HQ uses to talk to a client.
        var messaging = payload.Messaging;
        // Only a company with an active branch-sync identity adopts HQ's keys. A package without
        // messaging, or with none set, leaves settings alone.
        if (messaging is not null && messaging.HasAny &&
            await _db.BranchSyncIdentities.AnyAsync(i => i.CompanyId == _companyId && i.IsActive, ct))
        {
            var self = await _db.Companies.FirstOrDefaultAsync(c => c.Id == _companyId, ct);
            // The warning is added only when AdoptHqMessaging reports true.
            if (self is not null &&
                self.AdoptHqMessaging(messaging.SmsProviderName, messaging.SmsApiKey,
                    messaging.SmsSenderId, messaging.WhatsappProviderName,
                    messaging.WhatsappApiKey, messaging.WhatsappPhoneNumberId,
                    messaging.WhatsappNotificationsEnabled))
            {
                warnings.Add("SMS / WhatsApp: this branch now sends through HQ's accounts (Settings › SMS and WhatsApp Configuration can set its own).");
            }
        }

        // One save covers units, masters, ledgers and messaging. A cancellation or failure before
        // this point writes nothing from this pull.
        await _db.SaveChangesAsync(ct);
        return new MasterImportResult(created, updated, unchanged, skipped, warnings);
    }

    /// <summary>
    /// Shared by the create and update paths, so a new ledger and an updated one end up with the
    /// same HQ-described fields.
    /// </summary>
    private static void ApplyLedger(Ledger ledger, MasterLedger l)
    {
        ledger.SetAlias(l.Alias);
        ledger.SetPartyDetails(l.Address, l.State, l.PinCode, l.Gstin,
            l.GstRegistrationType, l.Pan, l.Email, l.PhoneNumber);
        ledger.SetGstRatePercent(l.GstRatePercent);
        if (l.IsActive) ledger.Activate(); else ledger.Deactivate();
    }

    /// <summary>
    /// Part number is tried first only when HQ has one. When HQ's part number is unknown here, the
    /// name is tried, so an item whose part number changed at HQ still matches by name.
    /// </summary>
    private static StockItem? FindItem(State state, MasterStockItem i)
    {
        if (!string.IsNullOrWhiteSpace(i.PartNumber) &&
            state.ItemsByPart.TryGetValue(SyncJson.NameKey(i.PartNumber), out var byPart))
            return byPart;
        return state.ItemsByName.TryGetValue(SyncJson.NameKey(i.Name), out var byName) ? byName : null;
    }

    // ---------------- preview helpers ----------------
    //
    // Kept beside the import rules they describe rather than shared with
    // them: the preview must agree with what ImportAsync would do, and
    // pulling the whole apply path out to satisfy that would be a
    // refactor of its own.

    private static string? CodeText(string? code)
        => MasterCodes.NumberOf(code) is { } n ? "code " + MasterCodes.Format(n) : null;

    /// <summary>
    /// Null and empty parts are dropped: Join(null, "under Tools") gives "under Tools", and
    /// Join(null, "") gives an empty string.
    /// </summary>
    private static string Join(params string?[] parts)
        => string.Join(" · ", parts.Where(p => !string.IsNullOrEmpty(p)));

    /// <summary>
    /// The reason a stock group or category is an update rather than a
    /// no-op - null when HQ has no code or the codes already agree.
    /// </summary>
    private static string? CodeChange(string? local, string? hq)
    {
        // Codes are compared by their parsed numbers, not text. With local number 12 and HQ number
        // 12 the result is null; with HQ number 15 it is "code <local> → " plus 15 formatted.
        if (MasterCodes.NumberOf(hq) is not { } code) return null;
        if (MasterCodes.NumberOf(local) == code) return null;
        return "code " + (string.IsNullOrWhiteSpace(local) ? "(none)" : local) + " → " + MasterCodes.Format(code);
    }

    /// <summary>
    /// True when the code is a valid number and no master other than
    /// <paramref name="exceptId"/> holds the same number here.
    /// </summary>
    private static bool CodeFree(IEnumerable<(Guid Id, string? Code)> masters, string? code, Guid? exceptId)
    {
        // A null or unparseable code is never free, so callers never assign it.
        var n = MasterCodes.NumberOf(code);
        // Passing null as exceptId checks every master, because no Guid equals null.
        return n.HasValue && !masters.Any(m => m.Id != exceptId && MasterCodes.NumberOf(m.Code) == n);
    }

    /// <summary>
    /// The reasons behind an "Updated" item row - empty when a pull
    /// would change nothing.
    /// </summary>
    private static List<string> ItemChanges(StockItem e, MasterStockItem i, State state)
    {
        var c = new List<string>();
        // Categories are resolved against the lookups, which in ImportAsync already hold
        // categories created in this pass.
        if (i.CategoryName is not null && state.Categories.TryGetValue(SyncJson.NameKey(i.CategoryName), out var cat))
        {
            if (e.StockCategoryId != cat.Id) c.Add("category → " + cat.Name);
        }
        else if (i.CategoryName is not null)
        {
            // HQ names a category this company does not have yet, so the
            // item is reported rather than silently left unassigned.
            c.Add("category → " + i.CategoryName);
        }
        // A group name that cannot be resolved here is not listed, unlike a category, and
        // ImportAsync leaves the item's group as it is.
        if (i.GroupName is not null && state.Groups.TryGetValue(SyncJson.NameKey(i.GroupName), out var grp)
            && e.ItemGroupId != grp.Id)
            c.Add("group → " + grp.Name);
        // Names are compared ordinally after trimming HQ's side, so a case-only rename counts as a
        // change.
        if (!string.Equals(e.Name, i.Name.Trim(), StringComparison.Ordinal)) c.Add("name " + e.Name + " → " + i.Name);
        if (e.SalesRate != Math.Max(0, i.SalesRate)) c.Add($"sale rate {e.SalesRate:0.##} → {i.SalesRate:0.##}");
        if (e.PurchaseRate != Math.Max(0, i.PurchaseRate)) c.Add($"purchase rate {e.PurchaseRate:0.##} → {i.PurchaseRate:0.##}");
        if (!Same(e.HsnCode, i.HsnCode)) c.Add("HSN " + e.HsnCode + " → " + i.HsnCode);
        if (e.GstRatePercent != i.GstRatePercent) c.Add($"GST {e.GstRatePercent:0.##}% → {i.GstRatePercent:0.##}%");
        if (!Same(e.PartNumber, i.PartNumber)) c.Add("part no. " + e.PartNumber + " → " + i.PartNumber);
        if (!Same(e.Barcode, i.Barcode)) c.Add("barcode " + e.Barcode + " → " + i.Barcode);
        // Only the word "aliases" is reported; the full lists are not shown.
        if (!Same(e.Aliases, i.Aliases)) c.Add("aliases");
        if (e.IsActive != i.IsActive) c.Add(i.IsActive ? "re-activated" : "deactivated");
        return c;
    }

    private static List<string> LedgerChanges(Ledger e, MasterLedger l, State state)
    {
        var c = new List<string>();
        // When the group is missing there is no group entry. Both callers only reach this once the
        // group exists.
        if (state.AccountGroups.TryGetValue(SyncJson.NameKey(l.GroupName), out var ag) && e.AccountGroupId != ag.Id)
            c.Add("group → " + l.GroupName);
        if (!Same(e.Gstin, l.Gstin)) c.Add("GSTIN " + e.Gstin + " → " + l.Gstin);
        if (!Same(e.State, l.State)) c.Add("state " + e.State + " → " + l.State);
        if (!Same(e.Address, l.Address)) c.Add("address");
        if (!Same(e.PhoneNumber, l.PhoneNumber)) c.Add("phone");
        if (!Same(e.Email, l.Email)) c.Add("email");
        if (!Same(e.PinCode, l.PinCode)) c.Add("PIN");
        if (!Same(e.Pan, l.Pan)) c.Add("PAN");
        if (!Same(e.Alias, l.Alias)) c.Add("alias");
        if (e.GstRegistrationType != l.GstRegistrationType) c.Add("GST registration type");
        if (e.GstRatePercent != l.GstRatePercent) c.Add($"GST {e.GstRatePercent:0.##}% → {l.GstRatePercent:0.##}%");
        if (e.IsActive != l.IsActive) c.Add(l.IsActive ? "re-activated" : "deactivated");
        return c;
    }

    /// <summary>
    /// Null, empty and whitespace-only values are all equal. Values are trimmed and then compared
    /// with case: " AB12 " equals "AB12", but "ab12" does not.
    /// </summary>
    private static bool Same(string? a, string? b)
        => string.Equals(string.IsNullOrWhiteSpace(a) ? null : a!.Trim(),
                         string.IsNullOrWhiteSpace(b) ? null : b!.Trim(), StringComparison.Ordinal);

    private async Task<State> LoadAsync(CancellationToken ct)
    {
        var s = new State();
        // One query per master type, each loaded whole into memory and filtered by company.
        var units = await _db.Units.Where(u => u.CompanyId == _companyId).ToListAsync(ct);
        // Duplicate keys keep only the first row in query order. Grouping first stops ToDictionary
        // from throwing on names that share a key.
        s.Units = units.GroupBy(u => SyncJson.NameKey(u.Symbol)).Select(g => g.First())
            .ToDictionary(u => SyncJson.NameKey(u.Symbol), u => u);
        var groups = await _db.StockItemGroups.Where(g => g.CompanyId == _companyId).ToListAsync(ct);
        s.Groups = groups.GroupBy(g => SyncJson.NameKey(g.Name)).Select(g => g.First())
            .ToDictionary(g => SyncJson.NameKey(g.Name), g => g);
        var cats = await _db.StockCategories.Where(c => c.CompanyId == _companyId).ToListAsync(ct);
        s.Categories = cats.GroupBy(c => SyncJson.NameKey(c.Name)).Select(g => g.First())
            .ToDictionary(c => SyncJson.NameKey(c.Name), c => c);
        var items = await _db.StockItems.Where(i => i.CompanyId == _companyId).ToListAsync(ct);
        s.ItemsByName = items.GroupBy(i => SyncJson.NameKey(i.Name)).Select(g => g.First())
            .ToDictionary(i => SyncJson.NameKey(i.Name), i => i);
        // Items with a blank part number are left out, so they can only be matched by name.
        s.ItemsByPart = items.Where(i => !string.IsNullOrWhiteSpace(i.PartNumber))
            .GroupBy(i => SyncJson.NameKey(i.PartNumber)).Select(g => g.First())
            .ToDictionary(i => SyncJson.NameKey(i.PartNumber), i => i);
        var ags = await _db.AccountGroups.Where(g => g.CompanyId == _companyId).ToListAsync(ct);
        s.AccountGroups = ags.GroupBy(g => SyncJson.NameKey(g.Name)).Select(g => g.First())
            .ToDictionary(g => SyncJson.NameKey(g.Name), g => g);
        var ledgers = await _db.Ledgers.Where(l => l.CompanyId == _companyId).ToListAsync(ct);
        s.Ledgers = ledgers.GroupBy(l => SyncJson.NameKey(l.Name)).Select(g => g.First())
            .ToDictionary(l => SyncJson.NameKey(l.Name), l => l);
        return s;
    }

    /// <summary>
    /// Mutable lookups keyed by SyncJson.NameKey. They are built by LoadAsync, read by both public
    /// methods, and extended by ImportAsync as it creates masters.
    /// </summary>
    private sealed class State
    {
        public Dictionary<string, UnitOfMeasure> Units = new();
        public Dictionary<string, StockItemGroup> Groups = new();
        public Dictionary<string, StockCategory> Categories = new();
        public Dictionary<string, StockItem> ItemsByName = new();
        public Dictionary<string, StockItem> ItemsByPart = new();
        public Dictionary<string, AccountGroup> AccountGroups = new();
        public Dictionary<string, Ledger> Ledgers = new();
    }
}
