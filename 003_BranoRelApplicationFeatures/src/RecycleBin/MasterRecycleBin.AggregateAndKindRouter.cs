/*
 * Lists, soft-deletes and permanently purges recycle-bin master rows of six kinds, each named by a
 * kind string such as "ledger" or "unit". AggregateAsync reads the deleted rows of every kind for
 * one company, resolves who deleted them with a single user lookup, and returns them newest first.
 * SoftDeleteAsync hands most kinds to the soft-delete service, while "unit" and "accountGroup" are
 * marked deleted right here. PurgeAsync writes an audit row and then runs a bulk delete inside one
 * transaction, so the audit row and the delete commit or roll back together.
 */
using System.Text.Json;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.RecycleBin.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using BranoRel.Domain.Events;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.RecycleBin;

/// <summary>
/// Master recycle bin aggregator + kind router.
///
/// A "master" is one of six kinds the user can recover:
/// <list type="bullet">
///   <item> <description> <c>ledger</c>       — Chart of Accounts row. </description> </item>
///   <item> <description> <c>stockItem</c>     — Item master. </description> </item>
///   <item> <description> <c>stockGroup</c>    — Item Group master. </description> </item>
///   <item> <description> <c>stockCategory</c> — Item Category master. </description> </item>
///   <item> <description> <c>unit</c>          — Unit of Measure master. </description> </item>
///   <item> <description> <c>accountGroup</c>  — Account Group master. </description> </item>
/// </list>
/// </summary>
internal static partial class MasterRecycleBin
{
    /// <summary>
    /// Fan-out over the six master kinds + per-kind payload mapping, newest
    /// deletion first.
    /// </summary>
    public static async Task<List<RecycleBinMasterDto>> AggregateAsync(
        Guid companyId,
        IApplicationDbContext db,
        CancellationToken ct)
    {
        // Holds one tuple per deleted row across all kinds; ParentLabel becomes the DTO's Detail
        // text.
        var raw = new List<(string Kind, Guid Id, string Name, string ParentLabel, DateTimeOffset? DeletedAtUtc, Guid? DeletedByUserId)>();

        // The six queries run one after another because a DbContext cannot run concurrent
        // operations. IgnoreQueryFilters lifts any global filters so rows with IsDeleted set can
        // be read, and the explicit CompanyId test keeps results to one company.
        foreach (var g in await db.Ledgers.IgnoreQueryFilters().AsNoTracking().Where(l => l.CompanyId == companyId && l.IsDeleted)
            .Select(l => new { l.Id, Name = l.Name ?? "", ParentLabel = "", DeletedAtUtc = l.DeletedAtUtc, DeletedByUserId = l.DeletedByUserId })
            .ToListAsync(ct))
            raw.Add(("ledger", g.Id, g.Name, g.ParentLabel, g.DeletedAtUtc, g.DeletedByUserId));

        // For stock items the detail text is the part number, or empty when it is null.
        foreach (var g in await db.StockItems.IgnoreQueryFilters().AsNoTracking().Where(s => s.CompanyId == companyId && s.IsDeleted)
            .Select(s => new { s.Id, Name = s.Name ?? "", ParentLabel = s.PartNumber ?? "", DeletedAtUtc = s.DeletedAtUtc, DeletedByUserId = s.DeletedByUserId })
            .ToListAsync(ct))
            raw.Add(("stockItem", g.Id, g.Name, g.ParentLabel, g.DeletedAtUtc, g.DeletedByUserId));

        // For stock groups the detail text is the group's Code.
        foreach (var g in await db.StockItemGroups.IgnoreQueryFilters().AsNoTracking().Where(s => s.CompanyId == companyId && s.IsDeleted)
            .Select(s => new { s.Id, Name = s.Name ?? "", ParentLabel = s.Code ?? "", DeletedAtUtc = s.DeletedAtUtc, DeletedByUserId = s.DeletedByUserId })
            .ToListAsync(ct))
            raw.Add(("stockGroup", g.Id, g.Name, g.ParentLabel, g.DeletedAtUtc, g.DeletedByUserId));

        // Stock categories carry no detail text.
        foreach (var g in await db.StockCategories.IgnoreQueryFilters().AsNoTracking().Where(s => s.CompanyId == companyId && s.IsDeleted)
            .Select(s => new { s.Id, Name = s.Name ?? "", ParentLabel = "", DeletedAtUtc = s.DeletedAtUtc, DeletedByUserId = s.DeletedByUserId })
            .ToListAsync(ct))
            raw.Add(("stockCategory", g.Id, g.Name, g.ParentLabel, g.DeletedAtUtc, g.DeletedByUserId));

        // Units carry no detail text, so the tuple gets an empty string directly.
        foreach (var g in await db.Units.IgnoreQueryFilters().AsNoTracking().Where(s => s.CompanyId == companyId && s.IsDeleted)
            .Select(s => new { s.Id, Name = s.Name ?? "", DeletedAtUtc = s.DeletedAtUtc, DeletedByUserId = s.DeletedByUserId })
            .ToListAsync(ct))
            raw.Add(("unit", g.Id, g.Name, "", g.DeletedAtUtc, g.DeletedByUserId));

        // Account groups show their Nature enum as text in the detail column.
        foreach (var g in await db.AccountGroups.IgnoreQueryFilters().AsNoTracking().Where(a => a.CompanyId == companyId && a.IsDeleted)
            .Select(a => new { a.Id, Name = a.Name ?? "", Nature = a.Nature, DeletedAtUtc = a.DeletedAtUtc, DeletedByUserId = a.DeletedByUserId })
            .ToListAsync(ct))
            raw.Add(("accountGroup", g.Id, g.Name, g.Nature.ToString(), g.DeletedAtUtc, g.DeletedByUserId));

        // Resolve DeletedByUserId → name in one query.
        var userIds = raw
            .Where(r => r.DeletedByUserId.HasValue)
            .Select(r => r.DeletedByUserId!.Value)
            .Distinct()
            .ToList();
        // Starts empty so the lookup below still works when no row records a deleting user.
        var users = new Dictionary<Guid, string>();
        // Skips the user query entirely when no deleted row has a DeletedByUserId.
        if (userIds.Count > 0)
        {
            // A user id that matches no row is simply absent, so that row's deleter name ends up
            // null.
            users = await db.Users.AsNoTracking()
                .Where(u => userIds.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);
        }

        // Comparer<T>.Default ranks a null DeletedAtUtc below any value, so rows without a
        // deletion time sort last. They are then reported as DateTimeOffset.MinValue.
        // OrderByDescending is stable, so rows with equal times keep the kind order of the queries
        // above. For example, a ledger and a unit both deleted at 10:00 list the ledger first.
        return raw.OrderByDescending(r => r.DeletedAtUtc).Select(r => new RecycleBinMasterDto(
            Kind: r.Kind,
            KindLabel: RecycleKinds.Label(r.Kind),
            Id: r.Id,
            Name: r.Name,
            Detail: r.ParentLabel,
            DeletedAtUtc: r.DeletedAtUtc ?? DateTimeOffset.MinValue,
            DeletedByUserName: r.DeletedByUserId.HasValue && users.TryGetValue(r.DeletedByUserId.Value, out var name) ? name : null)).ToList();
    }

    /// <summary>
    /// Soft-deleted-set query builder: always bypasses the query filters,
    /// tracking only when requested.
    /// </summary>
    private static IQueryable<T> SoftDeletedSet<T>(DbSet<T> set, bool track) where T : class
        => track ? set.IgnoreQueryFilters() : set.IgnoreQueryFilters().AsNoTracking();

    /// <summary>
    /// Soft delete a master row. Generic kinds (ledger / stockItem / group /
    /// category) go through <see cref="ISoftDeleteService.SoftDeleteAsync"/>;
    /// <c>unit</c> + <c>accountGroup</c> go through a kind-specific
    /// version-checked update.
    /// </summary>
    internal static async Task SoftDeleteAsync(
        ISoftDeleteService? softDelete,
        ICurrentUserService user,
        IApplicationDbContext db,
        Guid companyId,
        string kind,
        Guid id,
        string note,
        DateTimeOffset clientNowUtc,
        byte[]? clientRowVersion,
        CancellationToken ct)
    {
        // Every kind other than "unit" and "accountGroup" is routed to the soft-delete service
        // when one is supplied.
        if (kind is not ("unit" or "accountGroup"))
        {
            if (softDelete is not null)
            {
                // A null note is passed on as an empty string, and the client row version goes
                // along unchanged.
                await softDelete.SoftDeleteAsync(kind, id, note ?? "", clientRowVersion, ct);
                return;
            }
        }

        // Unit / AccountGroup path — version-checked update.
        if (kind is "unit")
        {
            // The lookup is limited to rows of the caller's company.
            var u = await db.Units.FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == companyId, ct)
                ?? throw new NotFoundException($"Unit '{id}' not found.");
            // The already-deleted check runs before any field is changed, so a repeated delete
            // leaves the row as it was.
            EnsureNotAlreadyDeleted(u.IsDeleted, "Unit");
            // The deletion time comes from the client's clock, while LastModifiedAtUtc below uses
            // the server clock. No SaveChanges call is made in this method.
            u.DeletedAtUtc = clientNowUtc;
            // The same user id is stamped as both deleter and last modifier.
            u.DeletedByUserId = user.UserId;
            u.IsDeleted = true;
            u.LastModifiedByUserId = user.UserId;
            u.LastModifiedAtUtc = DateTimeOffset.UtcNow;
            return;
        }

        // Mirrors the unit branch, using the account group set and its own not-found message.
        if (kind is "accountGroup")
        {
            // The lookup is limited to rows of the caller's company.
            var a = await db.AccountGroups.FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == companyId, ct)
                ?? throw new NotFoundException($"Account Group '{id}' not found.");
            // Same pre-check as for units, with the "Account Group" label.
            EnsureNotAlreadyDeleted(a.IsDeleted, "Account Group");
            a.DeletedAtUtc = clientNowUtc;
            a.DeletedByUserId = user.UserId;
            a.IsDeleted = true;
            a.LastModifiedByUserId = user.UserId;
            a.LastModifiedAtUtc = DateTimeOffset.UtcNow;
            return;
        }

        // Reached for an unrecognised kind, and also for a generic kind when no soft-delete
        // service was passed.
        throw new KeyNotFoundException($"Unknown master kind '{kind}'.");
    }

    /// <summary>
    /// Permanently removes a soft-deleted master row inside a transaction and
    /// records a "PermanentlyPurged" audit row. A row that is no longer in the
    /// Recycle Bin surfaces as <see cref="ConflictException"/>.
    /// </summary>
    internal static async Task PurgeAsync(
        IApplicationDbContext db,
        ICurrentUserService user,
        Guid companyId,
        string kind,
        Guid id,
        string name,
        CancellationToken ct)
    {
        // The work sits in a local function that shares all of the method's parameters.
        await PurgeInTransactionAsync();

        async Task PurgeInTransactionAsync()
        {
            // The transaction wraps both the audit insert and the bulk delete, so neither persists
            // without the other.
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            try
            {
                // The audit row is added before the delete, and its after-JSON holds only the kind
                // and the display name.
                db.AuditLogs.Add(new BranoRel.Domain.Entities.Identity.AuditLog(
                    userId: user.UserId,
                    companyId: companyId,
                    entityName: KindEntityName(kind),
                    entityId: id.ToString(),
                    action: "PermanentlyPurged",
                    beforeJson: null,
                    afterJson: System.Text.Json.JsonSerializer.Serialize(new { kind, name }),
                    ipAddress: user.IpAddress));
                // Saves the audit row inside the open transaction; a later rollback discards it.
                await db.SaveChangesAsync(ct);

                int rows;
                // ExecuteDeleteAsync issues a direct DELETE that bypasses change tracking and
                // takes part in the current transaction. Each branch requires IsDeleted, so a row
                // still in normal use is never removed.
                switch (kind)
                {
                    case "ledger":
                        rows = await db.Ledgers.IgnoreQueryFilters().Where(a => a.Id == id && a.CompanyId == companyId && a.IsDeleted)
                            .ExecuteDeleteAsync(ct);
                        break;
                    case "stockItem":
                        rows = await db.StockItems.IgnoreQueryFilters().Where(a => a.Id == id && a.CompanyId == companyId && a.IsDeleted)
                            .ExecuteDeleteAsync(ct);
                        break;
                    case "stockGroup":
                        rows = await db.StockItemGroups.IgnoreQueryFilters().Where(a => a.Id == id && a.CompanyId == companyId && a.IsDeleted)
                            .ExecuteDeleteAsync(ct);
                        break;
                    case "stockCategory":
                        rows = await db.StockCategories.IgnoreQueryFilters().Where(a => a.Id == id && a.CompanyId == companyId && a.IsDeleted)
                            .ExecuteDeleteAsync(ct);
                        break;
                    case "unit":
                        rows = await db.Units.IgnoreQueryFilters().Where(a => a.Id == id && a.CompanyId == companyId && a.IsDeleted)
                            .ExecuteDeleteAsync(ct);
                        break;
                    case "accountGroup":
                        rows = await db.AccountGroups.IgnoreQueryFilters().Where(a => a.Id == id && a.CompanyId == companyId && a.IsDeleted)
                            .ExecuteDeleteAsync(ct);
                        break;
                    // An unknown kind deletes nothing, which leads to the conflict below.
                    default:
                        rows = 0;
                        break;
                }

                // Exactly one row must go. For example, a second purge of the same id matches 0
                // rows and throws here.
                if (rows != 1)
                    // Row already purged or restored by another caller — surface as
                    // 409 ConflictException (NOT NotFoundException/404).
                    throw new ConflictException(
                        $"\"{name}\" was not removed (it is no longer in the Recycle Bin).");

                // The commit happens only after the row count check passes.
                await tx.CommitAsync(ct);
            }
            catch
            {
                // CancellationToken.None lets the rollback run even when ct has already been
                // cancelled; the original exception is then rethrown.
                await tx.RollbackAsync(CancellationToken.None);
                throw;
            }
        }
    }
}
