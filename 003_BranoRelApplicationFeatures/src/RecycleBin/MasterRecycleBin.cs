/*
 * Runs the Recycle Bin for six kinds of company master (ledgers, stock items, stock groups, stock
 * categories, units and account groups), picked by a kind string such as "ledger" or "unit".
 * DeletedAsync lists the soft-deleted rows of a company with who deleted them. ImpactAsync turns a
 * row into warnings, and RestoreAsync reruns it, refuses on a "Danger" warning or an
 * unacknowledged warning, then clears the soft-delete fields. PurgeRefusalAsync explains why a row
 * must stay, and ExecutePurgeAsync removes the row inside an execution strategy and writes an
 * audit entry. Every per-row operation resolves the row through LoadAsync, which ignores query
 * filters so soft-deleted rows are still found.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.RecycleBin.Dtos;
using BranoRel.Domain.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.RecycleBin;

/// <summary>
/// Recycle Bin for Ledgers, Stock Items, Stock Groups, Stock Categories, Units
/// and Account Groups: list the soft-deleted masters, restore them, or remove
/// them for good. Queries are company-scoped and ignore the query filters so
/// they reach soft-deleted rows.
/// </summary>
internal static partial class MasterRecycleBin
{
    // ---------- deleted lists ----------

    // Each kind is queried on its own and shaped in memory, then merged and
    // sorted newest first.
    public static async Task<List<RecycleBinMasterDto>> DeletedAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // Common shape for all six kinds, so the merged list can be sorted once and mapped to DTOs
        // in a single pass.
        var rows = new List<(string Kind, Guid Id, string Name, string? Detail, DateTimeOffset? DeletedAtUtc, Guid? DeletedByUserId)>();

        // For ledgers the alias becomes the detail column.
        rows.AddRange((await db.Ledgers.IgnoreQueryFilters().AsNoTracking().Where(x => x.CompanyId == companyId && x.IsDeleted)
                .Select(x => new { x.Id, x.Name, x.Alias, x.DeletedAtUtc, x.DeletedByUserId }).ToListAsync(ct))
            .Select(x => (Kind: "ledger", x.Id, x.Name, x.Alias, x.DeletedAtUtc, x.DeletedByUserId)));
        // The detail joins the non-blank part number and barcode with two spaces. For example,
        // "P1" and null give "P1", "P1" and "B2" give "P1  B2", and two blanks give "", which the
        // pattern turns into null.
        rows.AddRange((await db.StockItems.IgnoreQueryFilters().AsNoTracking().Where(x => x.CompanyId == companyId && x.IsDeleted)
                .Select(x => new { x.Id, x.Name, x.PartNumber, x.Barcode, x.DeletedAtUtc, x.DeletedByUserId }).ToListAsync(ct))
            .Select(x => (Kind: "stockItem", x.Id, x.Name, string.Join("  ", new[] { x.PartNumber, x.Barcode }.Where(s => !string.IsNullOrWhiteSpace(s))) is { Length: > 0 } parts ? parts : null, x.DeletedAtUtc, x.DeletedByUserId)));
        // Stock groups have no secondary field, so their detail is always null.
        rows.AddRange((await db.StockItemGroups.IgnoreQueryFilters().AsNoTracking().Where(x => x.CompanyId == companyId && x.IsDeleted)
                .Select(x => new { x.Id, x.Name, x.DeletedAtUtc, x.DeletedByUserId }).ToListAsync(ct))
            .Select(g => (Kind: "stockGroup", g.Id, g.Name, (string?)null, g.DeletedAtUtc, g.DeletedByUserId)));
        rows.AddRange((await db.StockCategories.IgnoreQueryFilters().AsNoTracking().Where(x => x.CompanyId == companyId && x.IsDeleted)
                .Select(x => new { x.Id, x.Name, x.Code, x.DeletedAtUtc, x.DeletedByUserId }).ToListAsync(ct))
            .Select(c => (Kind: "stockCategory", c.Id, c.Name, c.Code, c.DeletedAtUtc, c.DeletedByUserId)));
        // For units the symbol is shown as the name and the full unit name becomes the detail,
        // matching LoadAsync, which also names a unit by its symbol.
        rows.AddRange((await db.Units.IgnoreQueryFilters().AsNoTracking().Where(x => x.CompanyId == companyId && x.IsDeleted)
                .Select(x => new { x.Id, x.Symbol, x.Name, x.DeletedAtUtc, x.DeletedByUserId }).ToListAsync(ct))
            .Select(u => (Kind: "unit", u.Id, u.Symbol, u.Name, u.DeletedAtUtc, u.DeletedByUserId)));
        // The nature is folded into the name. A group "Cash" with nature N appears as "Cash (N)",
        // and the detail stays null.
        rows.AddRange((await db.AccountGroups.IgnoreQueryFilters().AsNoTracking().Where(x => x.CompanyId == companyId && x.IsDeleted)
                .Select(x => new { x.Id, x.Name, x.Nature, x.DeletedAtUtc, x.DeletedByUserId }).ToListAsync(ct))
            .Select(g => (Kind: "accountGroup", g.Id, Name: $"{g.Name} ({g.Nature})", (string?)null, g.DeletedAtUtc, g.DeletedByUserId)));

        // Only distinct, non-null deleter ids are looked up, so one user query covers every row.
        var userIds = rows.Where(x => x.DeletedByUserId.HasValue).Select(x => x.DeletedByUserId!.Value).Distinct().ToList();
        // A user with a blank full name is shown by email, and anyone else by their trimmed full
        // name. Ids with no matching user are missing from the dictionary and end up as a null
        // "deleted by".
        var users = await db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id,
                u => string.IsNullOrWhiteSpace(u.FullName) ? u.Email : u.FullName.Trim(), ct);

        // Sorting uses the nullable timestamp, so rows without a deletion time sort after all
        // dated ones. Their DTO then carries DateTimeOffset.MinValue instead of null.
        return rows
            .OrderByDescending(x => x.DeletedAtUtc)
            .Select(x => new RecycleBinMasterDto(x.Kind, RecycleKinds.Label(x.Kind), x.Id, x.Name, x.Detail,
                x.DeletedAtUtc ?? DateTimeOffset.MinValue,
                x.DeletedByUserId is { } uid && users.TryGetValue(uid, out var by) ? by : null))
            .ToList();
    }

    // ---------- shared helpers ----------

    // (entity row, display name). `track` lets the purge change tracker find the
    // row; query filters are ignored so a soft-deleted row still resolves.
    private static async Task<(BaseAuditableEntity Row, string Name)> LoadAsync(
        IApplicationDbContext db, Guid companyId, string kind, Guid id, bool track, CancellationToken ct)
    {
        // Each branch filters by both company and id, so an id from another company is reported as
        // not found rather than loaded.
        switch (kind)
        {
            case "ledger":
            {
                var query = db.Ledgers.IgnoreQueryFilters().Where(l => l.CompanyId == companyId && l.Id == id);
                // Restore and purge pass track: true because they change or remove the returned
                // entity. Read-only callers skip tracking.
                var row = await (track ? query : query.AsNoTracking()).FirstOrDefaultAsync(ct);
                if (row is null) throw new NotFoundException(nameof(Ledger), id);
                return (row, row.Name);
            }
            case "stockItem":
            {
                var query = db.StockItems.IgnoreQueryFilters().Where(s => s.CompanyId == companyId && s.Id == id);
                var row = await (track ? query : query.AsNoTracking()).FirstOrDefaultAsync(ct);
                if (row is null) throw new NotFoundException(nameof(StockItem), id);
                return (row, row.Name);
            }
            case "stockGroup":
            {
                var query = db.StockItemGroups.IgnoreQueryFilters().Where(g => g.CompanyId == companyId && g.Id == id);
                var row = await (track ? query : query.AsNoTracking()).FirstOrDefaultAsync(ct);
                if (row is null) throw new NotFoundException(nameof(StockItemGroup), id);
                return (row, row.Name);
            }
            case "stockCategory":
            {
                var query = db.StockCategories.IgnoreQueryFilters().Where(c => c.CompanyId == companyId && c.Id == id);
                var row = await (track ? query : query.AsNoTracking()).FirstOrDefaultAsync(ct);
                if (row is null) throw new NotFoundException(nameof(StockCategory), id);
                return (row, row.Name);
            }
            case "unit":
            {
                var query = db.Units.IgnoreQueryFilters().Where(u => u.CompanyId == companyId && u.Id == id);
                var row = await (track ? query : query.AsNoTracking()).FirstOrDefaultAsync(ct);
                if (row is null) throw new NotFoundException(nameof(UnitOfMeasure), id);
                return (row, row.Symbol);
            }
            case "accountGroup":
            {
                var query = db.AccountGroups.IgnoreQueryFilters().Where(g => g.CompanyId == companyId && g.Id == id);
                var row = await (track ? query : query.AsNoTracking()).FirstOrDefaultAsync(ct);
                if (row is null) throw new NotFoundException(nameof(AccountGroup), id);
                return (row, row.Name);
            }
            default:
                // An unrecognised kind string is rejected as a validation error, not as not-found.
                throw new FluentValidation.ValidationException($"Unknown master type '{kind}'.");
        }
    }

    // ---------- impact ----------

    // Warnings shown before a master is restored; a "Danger" warning blocks the
    // restore in RestoreAsync.
    public static async Task<MasterRestoreImpactDto> ImpactAsync(
        IApplicationDbContext db, Guid companyId, string kind, Guid id, CancellationToken ct)
    {
        // Loading first means a missing row or an unknown kind throws before any warning is built.
        var (row, rowName) = await LoadAsync(db, companyId, kind, id, track: false, ct);

        var warnings = new List<RestoreImpactWarningDto>();
        // Ledgers and stock items only ever get "Info" warnings, which RestoreAsync allows once
        // they are acknowledged.
        if (row is Ledger l)
        {
            var vouchers = await MasterRecycleBin.LiveVoucherCountAsync(db, companyId, id, null, ct);
            if (vouchers > 0)
                warnings.Add(new RestoreImpactWarningDto("Info",
                    $"\"{l.Name}\" is used by {vouchers:N0} voucher(s). Restore just brings the ledger back into circulation."));
        }
        if (row is StockItem s)
        {
            var vouchers = await MasterRecycleBin.LiveVoucherCountAsync(db, companyId, null, id, ct);
            if (vouchers > 0)
                warnings.Add(new RestoreImpactWarningDto("Info",
                    $"\"{s.Name}\" is on {vouchers:N0} voucher item line(s). Restore just brings the item back into circulation."));
        }
        // A system-defined group gets the only "Danger" warning this method produces, which makes
        // HasBlockingCollision true below.
        if (row is AccountGroup ag)
        {
            var built = ag.IsSystemDefined;
            if (built)
                warnings.Add(new RestoreImpactWarningDto("Danger",
                    $"\"{ag.Name}\" is a built-in group owned by the Account List, so it can't be restored here - open the Account List and choose \"Restore group...\" instead."));
            else
            {
                // Both counts ignore query filters, so soft-deleted ledgers and sub-groups that
                // still point at this group are included.
                var ledgers = await db.Ledgers.IgnoreQueryFilters().AsNoTracking()
                    .CountAsync(x => x.CompanyId == companyId && x.AccountGroupId == id, ct);
                var groups = await db.AccountGroups.IgnoreQueryFilters().AsNoTracking()
                    .CountAsync(x => x.CompanyId == companyId && x.ParentGroupId == id, ct);
                if (ledgers > 0 || groups > 0)
                    warnings.Add(new RestoreImpactWarningDto("Info",
                        $"\"{ag.Name}\" holds {ledgers} ledger(s) and {groups} sub-group(s); they remain grouped under it once it's restored."));
                else
                    warnings.Add(new RestoreImpactWarningDto("Info",
                        $"\"{ag.Name}\" will be usable again in the Account List / ledgers."));
            }
        }

        // For example, a user-made group with no ledgers still gets one Info warning, so restoring
        // it needs acknowledge = true.
        return new MasterRestoreImpactDto(kind, id, rowName, warnings.Any(w => w.Severity == "Danger"), warnings);
    }

    // Number of voucher lines that use a ledger / stock item, used by
    // ImpactAsync to tell the user the master is still referenced.
    private static async Task<int> LiveVoucherCountAsync(
        IApplicationDbContext db, Guid companyId, Guid? ledgerId, Guid? itemId, CancellationToken ct)
    {
        // When ledgerId is given, itemId is never looked at. Callers pass exactly one of the two.
        if (ledgerId is { } lid)
            return await db.VoucherLines.AsNoTracking().IgnoreQueryFilters()
                .CountAsync(l => l.LedgerId == lid, ct);
        if (itemId is { } iid)
            return await db.VoucherItemLines.AsNoTracking().IgnoreQueryFilters()
                .CountAsync(l => l.StockItemId == iid, ct);
        // Reached only when both ids are null.
        return 0;
    }

    // ---------- restore ----------

    public static async Task<RestoreResultDto> RestoreAsync(
        IApplicationDbContext db, Guid companyId, string kind, Guid id, bool acknowledge, CancellationToken ct)
    {
        // The impact is recomputed here instead of trusting what the client saw earlier, so the
        // blocking rule is enforced on every restore.
        var impact = await ImpactAsync(db, companyId, kind, id, ct);
        if (impact.HasBlockingCollision)
            throw new ConflictException(impact.Warnings.First(w => w.Severity == "Danger").Message);
        // Any warning, including a plain "Info" one, makes the acknowledge flag mandatory. For
        // example, a ledger used by 3 voucher lines cannot be restored with acknowledge = false.
        if (impact.Warnings.Count > 0 && !acknowledge)
            throw new ConflictException("This restore has warnings that must be reviewed and acknowledged before it can proceed.");

        // Loaded a second time, this time tracked, so the flag changes below are picked up by
        // SaveChangesAsync.
        var (row, name) = await LoadAsync(db, companyId, kind, id, track: true, ct);

        // All three soft-delete fields are reset together, so a restored row no longer shows a
        // deletion time or deleter.
        row.IsDeleted = false;
        row.DeletedAtUtc = null;
        row.DeletedByUserId = null;

        await db.SaveChangesAsync(ct);
        var label = RecycleKinds.Label(kind);
        return new RestoreResultDto(true, $"The {label} \"{name}\" has been restored.");
    }

    // ---------- delete permanently ----------

    /// <summary>
    /// Returns null when the master can be removed for good, or the reason it
    /// must stay when another record still references it. References from
    /// records in the Recycle Bin count too.
    /// </summary>
    public static async Task<string?> PurgeRefusalAsync(
        IApplicationDbContext db, Guid companyId, string kind, Guid id, CancellationToken ct)
    {
        // An untracked load is enough because this method only reads.
        var (row, name) = await LoadAsync(db, companyId, kind, id, track: false, ct);
        // Only rows that are actually soft-deleted may be purged. Live rows are refused with a
        // message rather than an exception.
        if (!row.IsDeleted)
            return $"\"{name}\" is not in the Recycle Bin.";

        // Checks run in order and the first reference found is returned. Each one ignores query
        // filters, so references from soft-deleted records also block the purge.
        switch (kind)
        {
            case "ledger":
            {
                var vouchers = await db.VoucherLines.AsNoTracking().IgnoreQueryFilters()
                    .CountAsync(l => l.LedgerId == id, ct);
                if (vouchers > 0)
                    return $"\"{name}\" is used in {vouchers:N0} voucher line(s) (vouchers in the Recycle Bin included). Delete those vouchers permanently first, or keep it here.";
                // Besides voucher lines, a ledger can be referenced as a voucher's party or as a
                // voucher type's default ledger.
                if (await db.Vouchers.AsNoTracking().IgnoreQueryFilters().AnyAsync(v => v.PartyLedgerId == id, ct))
                    return $"\"{name}\" is the party of a voucher (one in the Recycle Bin included) - keep it here.";
                if (await db.VoucherTypes.AsNoTracking().IgnoreQueryFilters().AnyAsync(t => t.DefaultLedgerId == id, ct))
                    return $"\"{name}\" is the default ledger of a voucher type - keep it here.";
                break;
            }
            case "stockItem":
            {
                var vouchers = await db.VoucherItemLines.AsNoTracking().IgnoreQueryFilters()
                    .CountAsync(l => l.StockItemId == id, ct);
                if (vouchers > 0)
                    return $"\"{name}\" is on {vouchers:N0} voucher item line(s) (vouchers in the Recycle Bin included). Delete those vouchers permanently first, or keep it here.";
                // An item inside a Bill of Materials (as the product or a component)
                // would leave the BOM referencing a purged record.
                if (await db.BillOfMaterials.AsNoTracking().IgnoreQueryFilters().AnyAsync(b => b.StockItemId == id, ct)
                    || await db.BillOfMaterialComponents.AsNoTracking().IgnoreQueryFilters()
                        .AnyAsync(c => c.ComponentStockItemId == id, ct))
                    return $"\"{name}\" is in a Bill of Materials - remove it there first, or keep it here.";
                // Price list rates are the last stock item check, run only after the voucher line
                // and Bill of Materials checks pass.
                if (await db.PriceListItems.AsNoTracking().IgnoreQueryFilters().AnyAsync(p => p.StockItemId == id, ct))
                    return $"\"{name}\" has rates in a price list - remove it there first, or keep it here.";
                break;
            }
            case "stockGroup":
                // A group is blocked both by items filed under it and by child groups.
                if (await db.StockItems.AsNoTracking().IgnoreQueryFilters().AnyAsync(s => s.ItemGroupId == id, ct))
                    return $"Items (some may be in the Recycle Bin) are in the group \"{name}\" - keep it here.";
                if (await db.StockItemGroups.AsNoTracking().IgnoreQueryFilters().AnyAsync(g => g.ParentGroupId == id, ct))
                    return $"Other groups come under \"{name}\" - keep it here.";
                break;
            case "stockCategory":
                if (await db.StockItems.AsNoTracking().IgnoreQueryFilters().AnyAsync(s => s.StockCategoryId == id, ct))
                    return $"Items (some may be in the Recycle Bin) are in the category \"{name}\" - keep it here.";
                if (await db.StockCategories.AsNoTracking().IgnoreQueryFilters().AnyAsync(c => c.ParentCategoryId == id, ct))
                    return $"Other categories come under \"{name}\" - keep it here.";
                break;
            case "unit":
                // A unit blocks the purge whether it is an item's main unit or its alternate unit.
                if (await db.StockItems.AsNoTracking().IgnoreQueryFilters().AnyAsync(s => s.UnitId == id || s.AlternateUnitId == id, ct))
                    return $"Items (some may be in the Recycle Bin) use the unit \"{name}\" - keep it here.";
                break;
            case "accountGroup":
                // The cast holds because LoadAsync returns an AccountGroup for the "accountGroup"
                // kind. Built-in groups are refused before any reference query runs.
                if (((AccountGroup)row).IsSystemDefined)
                    return $"\"{name}\" is a built-in group and is never removed.";
                if (await db.Ledgers.AsNoTracking().IgnoreQueryFilters().AnyAsync(l => l.AccountGroupId == id, ct))
                    return $"Ledgers (some may be in the Recycle Bin) are in the group \"{name}\" - keep it here.";
                if (await db.AccountGroups.AsNoTracking().IgnoreQueryFilters().AnyAsync(g => g.ParentGroupId == id, ct))
                    return $"Other groups come under \"{name}\" - keep it here.";
                break;
        }

        // Null means no blocking reference was found and the row is in the Recycle Bin.
        return null;
    }

    public static async Task ExecutePurgeAsync(
        IApplicationDbContext db, ICurrentUserService user, Guid companyId, string kind, Guid id, string name, CancellationToken ct)
    {
        // The whole delegate below is what the strategy may re-run, so the row is loaded inside
        // it, not captured from outside.
        var strategy = db.Database.CreateExecutionStrategy();
        try
        {
            await strategy.ExecuteAsync(async () =>
            {
                // Tracked load so that Remove and SaveChangesAsync act on this instance. A missing
                // row throws NotFoundException, which neither catch clause handles.
                var (row, _) = await LoadAsync(db, companyId, kind, id, track: true, ct);

                // Snapshot the row now so it can be logged even after it's deleted.
                var logEntityId = $"{MasterRecycleBin.KindEntityName(kind)}:{id}";
                // IgnoreCycles makes the serializer skip reference loops in loaded navigations
                // instead of throwing.
                var logOldValues = System.Text.Json.JsonSerializer.Serialize(row,
                    new System.Text.Json.JsonSerializerOptions { ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles });

                // The delete is saved first, and the audit entry is saved by its own
                // SaveChangesAsync call afterwards.
                RemoveRow(db, row);
                await db.SaveChangesAsync(ct);
                // The entity id is logged in the form "Ledger:<id>", using the same mapped name
                // that is passed as the entity name.
                await db.LogRecycleBinOperationAsync(companyId, user.UserId, "PermanentlyDeleted", MasterRecycleBin.KindEntityName(kind), logEntityId, id, name, "Permanently deleted from the recycle bin.", detailTableName: "RecycleBin", oldValues: logOldValues, ct: ct);
            });
        }
        catch (DbUpdateException)
        {
            // A remaining foreign-key reference surfaces as a DbUpdateException.
            throw new ConflictException($"\"{name}\" is still linked to other records, so it was kept in the Recycle Bin.");
        }
        catch (Exception ex) when (ex.GetType().Name == "SqlException" || ex.InnerException?.GetType().Name == "SqlException")
        {
            // The exception type is matched by name, directly or one level down as the inner
            // exception, so no database provider type is referenced here. Both catches give the
            // user the same message.
            throw new ConflictException($"\"{name}\" is still linked to other records, so it was kept in the Recycle Bin.");
        }
    }

    // ---------- helpers ----------

    private static void RemoveRow(IApplicationDbContext db, BaseAuditableEntity row)
    {
        // There is no default arm, so a row of any other type is left untouched.
        switch (row)
        {
            case Ledger l: db.Ledgers.Remove(l); break;
            case StockItem s: db.StockItems.Remove(s); break;
            case StockItemGroup g: db.StockItemGroups.Remove(g); break;
            case StockCategory c: db.StockCategories.Remove(c); break;
            case UnitOfMeasure u: db.Units.Remove(u); break;
            case AccountGroup a: db.AccountGroups.Remove(a); break;
        }
    }

    /// <summary>Writes one audit row for a Recycle Bin operation and saves it.</summary>
    private static async Task LogRecycleBinOperationAsync(this IApplicationDbContext db, Guid companyId, Guid? userId,
        string action, string entityName, string entityId, Guid id, string name, string description,
        string detailTableName, string? oldValues, CancellationToken ct)
    {
        // The old values hold the caller's snapshot. The new values hold a small JSON object with
        // the id, name, description and detail table.
        db.AuditLogs.Add(new BranoRel.Domain.Entities.Identity.AuditLog(userId, companyId, entityName, entityId, action,
            oldValues, System.Text.Json.JsonSerializer.Serialize(new { id, name, description, table = detailTableName }), null));
        // Saving here commits the audit row on its own, separately from whatever the caller saved
        // before.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>A row already in the Recycle Bin cannot be deleted again.</summary>
    private static void EnsureNotAlreadyDeleted(bool isDeleted, string label)
    {
        // Throws only when the flag is set. The label is only used in the message.
        if (isDeleted) throw new ConflictException($"This {label} is already in the Recycle Bin.");
    }

    // Maps the client `kind` strings to the entity name used in messages and logs.
    private static string KindEntityName(string kind) => kind switch
    {
        "ledger" => nameof(Ledger),
        "stockItem" => nameof(StockItem),
        "stockGroup" => nameof(StockItemGroup),
        "stockCategory" => nameof(StockCategory),
        "unit" => nameof(UnitOfMeasure),
        "accountGroup" => nameof(AccountGroup),
        _ => kind
    };

    /// <summary>
    /// Returns the same display name LoadAsync gives, so a unit comes back as its symbol. It throws
    /// in the same cases: unknown kind or row not found for the company.
    /// </summary>
    public static async Task<string> NameAsync(IApplicationDbContext db, Guid companyId, string kind, Guid id, CancellationToken ct)
    {
        var (_, name) = await LoadAsync(db, companyId, kind, id, track: false, ct);
        return name;
    }

    private sealed record Row(Guid Id, string Name, bool IsDeleted);
}
