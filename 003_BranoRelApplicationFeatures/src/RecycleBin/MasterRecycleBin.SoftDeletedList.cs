/*
 * Gathers a company's soft-deleted master records (ledgers, stock items, stock groups, stock
 * categories, units and account groups) into one recycle-bin list. Each entity set is queried in
 * turn, projected to a few columns, loaded, and then reshaped in memory into a shared tuple of
 * type key, id, name, optional code and deletion details. The names of the users who did the
 * deleting are fetched in one extra query, and the rows are sorted newest deletion first before
 * being turned into DTOs.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.RecycleBin.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.RecycleBin;

internal static partial class MasterRecycleBin
{
    public static Task<List<RecycleBinMasterDto>> GetAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
        => GetCoreAsync(db, companyId, ct);

    /// <summary>
    /// Results for the same company are appended in a fixed order: ledgers, stock items, stock
    /// groups, stock categories, units, then account groups.
    /// </summary>
    private static async Task<List<RecycleBinMasterDto>> GetCoreAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // The common row shape lets six unrelated entity types share one list, one sort and one
        // DTO mapping.
        var rows = new List<(string EntityType, Guid Id, string Name, string? CodeOrSymbol, DateTimeOffset? DeletedAtUtc, Guid? DeletedByUserId)>();

        // IgnoreQueryFilters drops the context's global filters, so the explicit CompanyId and
        // IsDeleted conditions alone decide which rows appear. The ledger's Alias fills the code
        // slot.
        rows.AddRange((await db.Ledgers.IgnoreQueryFilters().AsNoTracking()
            .Where(l => l.CompanyId == companyId && l.IsDeleted)
            .Select(l => new
            {
                Id = l.Id,
                Name = l.Name,
                Alias = l.Alias,
                DeletedAtUtc = l.DeletedAtUtc,
                DeletedByUserId = l.DeletedByUserId
            })
            .ToListAsync(ct))
            .Select(l => (
                EntityType: "ledger",
                Id: l.Id,
                Name: l.Name,
                CodeOrSymbol: l.Alias,
                DeletedAtUtc: l.DeletedAtUtc,
                DeletedByUserId: l.DeletedByUserId)));

        // Blank part numbers and barcodes are skipped, and any remaining ones are joined with two
        // spaces. For example, "A1" and "B2" give "A1  B2", "A1" with a null barcode gives "A1",
        // and two blanks give null. The join runs in memory after ToListAsync.
        rows.AddRange((await db.StockItems.IgnoreQueryFilters().AsNoTracking()
            .Where(s => s.CompanyId == companyId && s.IsDeleted)
            .Select(s => new
            {
                Id = s.Id,
                Name = s.Name,
                PartNumber = s.PartNumber,
                Barcode = s.Barcode,
                DeletedAtUtc = s.DeletedAtUtc,
                DeletedByUserId = s.DeletedByUserId
            })
            .ToListAsync(ct))
            .Select(s => (
                EntityType: "stockItem",
                Id: s.Id,
                Name: s.Name,
                CodeOrSymbol: string.Join("  ", new[] { s.PartNumber, s.Barcode }.Where(x => !string.IsNullOrWhiteSpace(x))) is { Length: > 0 } k ? k : null,
                DeletedAtUtc: s.DeletedAtUtc,
                DeletedByUserId: s.DeletedByUserId)));

        // Stock groups have no code column, so the code slot is an explicitly typed null to match
        // the tuple.
        rows.AddRange((await db.StockItemGroups.IgnoreQueryFilters().AsNoTracking()
            .Where(g => g.CompanyId == companyId && g.IsDeleted)
            .Select(g => new
            {
                Id = g.Id,
                Name = g.Name,
                DeletedAtUtc = g.DeletedAtUtc,
                DeletedByUserId = g.DeletedByUserId
            })
            .ToListAsync(ct))
            .Select(g => (
                EntityType: "stockGroup",
                Id: g.Id,
                Name: g.Name,
                CodeOrSymbol: (string?)null,
                DeletedAtUtc: g.DeletedAtUtc,
                DeletedByUserId: g.DeletedByUserId)));

        rows.AddRange((await db.StockCategories.IgnoreQueryFilters().AsNoTracking()
            .Where(c => c.CompanyId == companyId && c.IsDeleted)
            .Select(c => new
            {
                Id = c.Id,
                Name = c.Name,
                Code = c.Code,
                DeletedAtUtc = c.DeletedAtUtc,
                DeletedByUserId = c.DeletedByUserId
            })
            .ToListAsync(ct))
            .Select(c => (
                EntityType: "stockCategory",
                Id: c.Id,
                Name: c.Name,
                CodeOrSymbol: c.Code,
                DeletedAtUtc: c.DeletedAtUtc,
                DeletedByUserId: c.DeletedByUserId)));

        // For units the roles are swapped: Symbol is shown as the name, and the full Name goes
        // into the code slot.
        rows.AddRange((await db.Units.IgnoreQueryFilters().AsNoTracking()
            .Where(u => u.CompanyId == companyId && u.IsDeleted)
            .Select(u => new
            {
                Id = u.Id,
                Name = u.Name,
                Symbol = u.Symbol,
                DeletedAtUtc = u.DeletedAtUtc,
                DeletedByUserId = u.DeletedByUserId
            })
            .ToListAsync(ct))
            .Select(u => (
                EntityType: "unit",
                Id: u.Id,
                Name: u.Symbol,
                CodeOrSymbol: u.Name,
                DeletedAtUtc: u.DeletedAtUtc,
                DeletedByUserId: u.DeletedByUserId)));

        // The Nature value is shown as its ToString text in the code slot.
        rows.AddRange((await db.AccountGroups.IgnoreQueryFilters().AsNoTracking()
            .Where(g => g.CompanyId == companyId && g.IsDeleted)
            .Select(g => new
            {
                Id = g.Id,
                Name = g.Name,
                Nature = g.Nature,
                DeletedAtUtc = g.DeletedAtUtc,
                DeletedByUserId = g.DeletedByUserId
            })
            .ToListAsync(ct))
            .Select(g => (
                EntityType: "accountGroup",
                Id: g.Id,
                Name: g.Name,
                CodeOrSymbol: g.Nature.ToString(),
                DeletedAtUtc: g.DeletedAtUtc,
                DeletedByUserId: g.DeletedByUserId)));

        // Rows with no deleting user are left out, and Distinct keeps the id list, and the
        // dictionary keys built from it, free of duplicates.
        var userIds = rows.Where(r => r.DeletedByUserId.HasValue).Select(r => r.DeletedByUserId!.Value).Distinct().ToList();
        // When no user ids are present, the database round trip is skipped and an empty map is
        // used instead.
        var users = userIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Users.AsNoTracking()
                .Where(u => userIds.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, u => u.FullName!, ct);

        // In the descending sort, a null DeletedAtUtc ranks lowest, so those rows come last before
        // being shown as DateTimeOffset.MinValue. A user id with no matching user yields a null
        // name.
        return rows
            .OrderByDescending(r => r.DeletedAtUtc)
            .Select(r => new RecycleBinMasterDto(
                r.EntityType,
                RecycleKinds.Label(r.EntityType),
                r.Id,
                r.Name,
                r.CodeOrSymbol,
                r.DeletedAtUtc ?? DateTimeOffset.MinValue,
                r.DeletedByUserId is { } id && users.TryGetValue(id, out var n) ? n : null))
            .ToList();
    }
}
