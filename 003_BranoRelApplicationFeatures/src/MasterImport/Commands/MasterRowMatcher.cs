/*
 * Gives imported master rows that lack a parseable Guid ID the ID of an existing master of the
 * same company and type, so they update that master instead of duplicating it. It loads existing
 * (id, name, part number) tuples for the normalized master type and builds case-insensitive
 * lookups in which ambiguous keys map to null. It then walks the rows in order. Rows that already
 * have an ID, or that find no unique match, pass through unchanged, and matched rows are copied
 * with their ID columns replaced. Unrecognised master types match nothing.
 */
using BranoRel.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MasterImport.Commands;

/// <summary>
/// v2.3.59 — rows that carry an explicit ERP Record ID update that row; rows without
/// one are matched to an existing master by name and update instead of duplicate.
/// </summary>
public static class MasterRowMatcher
{
    /// <summary>
    /// Header aliases checked for an ID. The same list is stripped from a matched row before
    /// "Record ID" is written, so no other alias column keeps an old value.
    /// </summary>
    private static readonly string[] IdKeys =
        { "Record ID", "RecordId", "Id", "ID", "Internal ID" };

    public static async Task<List<Dictionary<string, string>>> FillIdsByNameAsync(
        IApplicationDbContext db, Guid companyId, string masterType,
        List<Dictionary<string, string>> rows, CancellationToken ct)
    {
        // When every row (or none, for an empty list) lacks nothing, no query runs and the same
        // list instance is returned.
        if (rows.All(HasId)) return rows;

        // (id, name, partNumber) for the matcher
        List<(Guid Id, string Name, string? PartNumber)> existing;
        // Units are matched on Symbol rather than Name, and only stock items load a part number.
        if (ValidateNewMastersCommandHandler.Normalize(masterType) == "Ledgers")
            existing = (await db.Ledgers.AsNoTracking().Where(l => l.CompanyId == companyId)
                .Select(l => new { l.Id, l.Name }).ToListAsync(ct))
                .Select(l => (l.Id, l.Name, (string?)null)).ToList();
        else if (ValidateNewMastersCommandHandler.Normalize(masterType) == "StockItemGroups")
            existing = (await db.StockItemGroups.AsNoTracking().Where(g => g.CompanyId == companyId)
                .Select(g => new { g.Id, g.Name }).ToListAsync(ct))
                .Select(g => (g.Id, g.Name, (string?)null)).ToList();
        else if (ValidateNewMastersCommandHandler.Normalize(masterType) == "StockCategories")
            existing = (await db.StockCategories.AsNoTracking().Where(c => c.CompanyId == companyId)
                .Select(c => new { c.Id, c.Name }).ToListAsync(ct))
                .Select(c => (c.Id, c.Name, (string?)null)).ToList();
        else if (ValidateNewMastersCommandHandler.Normalize(masterType) == "Units")
            existing = (await db.Units.AsNoTracking().Where(u => u.CompanyId == companyId)
                .Select(u => new { u.Id, u.Symbol }).ToListAsync(ct))
                .Select(u => (u.Id, u.Symbol, (string?)null)).ToList();
        else if (ValidateNewMastersCommandHandler.Normalize(masterType) == "AccountGroups")
            existing = (await db.AccountGroups.AsNoTracking().Where(g => g.CompanyId == companyId)
                .Select(g => new { g.Id, g.Name }).ToListAsync(ct))
                .Select(g => (g.Id, g.Name, (string?)null)).ToList();
        else if (ValidateNewMastersCommandHandler.Normalize(masterType) == "StockItems")
            existing = (await db.StockItems.AsNoTracking().Where(s => s.CompanyId == companyId)
                .Select(s => new { s.Id, s.Name, s.PartNumber })
                .ToListAsync(ct)).Select(s => (s.Id, s.Name, s.PartNumber)).ToList();
        else
            existing = new();

        // Names that occur more than once after trimming, ignoring case, map to null. For example,
        // ledgers "Acme" and "acme " give byName["Acme"] = null, so TryGetValue succeeds but
        // yields no ID.
        var byName = existing.GroupBy(e => e.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count() == 1 ? (Guid?)g.First().Id : null, StringComparer.OrdinalIgnoreCase);
        // v2.3.62 — part number/SKU fallback for stock items
        var byPartNumber = existing.Where(e => !string.IsNullOrWhiteSpace(e.PartNumber))
            .GroupBy(e => e.PartNumber!.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count() == 1 ? (Guid?)g.First().Id : null, StringComparer.OrdinalIgnoreCase);

        // Header aliases tried for the row's name. An unknown type gets none, so its rows never
        // match by name.
        string[] nameKeys = ValidateNewMastersCommandHandler.Normalize(masterType) switch
        {
            "StockItems" => new[] { "Item Name", "Name", "Product Name" },
            "Ledgers" => new[] { "Ledger Name", "Company Name", "Customer Name", "Name", "Party Name" },
            "StockItemGroups" => new[] { "Group Name", "Name" },
            "StockCategories" => new[] { "Category Name", "Name" },
            "Units" => new[] { "Symbol", "Symbol / UOM", "UOM", "Unit" },
            "AccountGroups" => new[] { "Group Name", "Name" },
            _ => Array.Empty<string>()
        };

        var result = new List<Dictionary<string, string>>(rows.Count);
        foreach (var row in rows)
        {
            // Rows with their own Guid ID are kept as they are and never checked against names.
            if (HasId(row)) { result.Add(row); continue; }
            Guid? id = null;
            var name = MasterImportCells.Get(row, nameKeys);
            // An ambiguous name leaves id null here, which still allows the part-number fallback
            // below.
            if (name.Length > 0 && byName.TryGetValue(name, out var match)) id = match;
            // v2.3.62 — Zoho/Tally item names are rarely unique across stock items;
            // if the name didn't match, fall back to the part number / SKU.
            if (!id.HasValue && ValidateNewMastersCommandHandler.Normalize(masterType) == "StockItems")
            {
                // This runs only for stock items whose name found no unique master, and it uses
                // the same rule that duplicate part numbers give null.
                var partNumber = MasterImportCells.Get(row, "Item Code / SKU", "Item Code", "SKU", "PartNumber");
                if (partNumber.Length > 0 && byPartNumber.TryGetValue(partNumber, out var pnMatch)) id = pnMatch;
            }
            // An unmatched row is added unchanged, still without an ID.
            if (!id.HasValue) { result.Add(row); continue; }

            // Name collision handling: the matched master's identity wins. We force an
            // explicit Record ID so ValidateNewMastersCommandHandler updates it.
            var copy = new Dictionary<string, string>(row, StringComparer.OrdinalIgnoreCase);
            // The copy uses a case-insensitive comparer, so aliases in any casing are removed, and
            // the caller's row dictionary is not modified.
            foreach (var k in IdKeys) copy.Remove(k);
            copy["Record ID"] = id.Value.ToString();
            result.Add(copy);
        }
        return result;
    }

    /// <summary>
    /// A row counts as having an ID only if the value parses as a Guid. A numeric ERP ID such as
    /// "12345" does not count, so that row goes through name matching.
    /// </summary>
    private static bool HasId(Dictionary<string, string> row)
    {
        var raw = MasterImportCells.Get(row, IdKeys);
        return Guid.TryParse(raw, out _);
    }
}
