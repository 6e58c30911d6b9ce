/*
 * Finds masters in a parsed Tally import whose names match soft-deleted ledgers, account groups or
 * stock items of one company, and reports each match with an amount and its deletion time. Parsed
 * names are first indexed case-insensitively by their Norm key. Then each category runs one
 * read-only query for deleted rows and looks each row up in that index. Only ledger matches feed
 * the name-to-deletion-time map returned beside the sorted list.
 */
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.TallyImport.Commands;

// ───────────────────────── Handler ─────────────────────────

public partial class AuditTallyMastersCommandHandler : IRequestHandler<AuditTallyMastersCommand, TallyMastersAuditDto>
{
    /// <summary>
    /// Group and stock item matches appear in the list but never in the returned map.
    /// </summary>
    public async Task<(List<TallyDeletedInErpDto> Items, Dictionary<string, DateTimeOffset?> DeletedAtByName)>
        DeletedLedgerAuditAsync(Guid cid, ParsedTallyMasters parsed, CancellationToken ct)
    {
        var deleted = new List<TallyDeletedInErpDto>();
        var deletedAtByName = new Dictionary<string, DateTimeOffset?>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first parsed entry for a key, so a later duplicate name is ignored, and
        // names whose Norm key is empty are never indexed.
        var parsedLedgers = new Dictionary<string, ParsedTallyLedger>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in parsed.Ledgers)
        {
            var n = Norm(l.Name);
            if (n.Length > 0) parsedLedgers.TryAdd(n, l);
        }
        var parsedGroups = new Dictionary<string, ParsedTallyGroup>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in parsed.Groups)
        {
            var n = Norm(g.Name);
            if (n.Length > 0) parsedGroups.TryAdd(n, g);
        }
        var parsedStockItems = new Dictionary<string, ParsedTallyStockItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in parsed.StockItems)
        {
            var n = Norm(s.Name);
            if (n.Length > 0) parsedStockItems.TryAdd(n, s);
        }

        // A category with no parsed names skips its database query entirely.
        if (parsedLedgers.Count > 0)
        {
            // IgnoreQueryFilters is required here, or filtered soft-deleted rows would never be
            // returned.
            var rows = await _db.Ledgers.IgnoreQueryFilters().AsNoTracking()
                .Where(l => l.CompanyId == cid && l.IsDeleted)
                .Select(l => new { l.Name, l.DeletedAtUtc })
                .ToListAsync(ct);

            // Blank ERP names are dropped before normalizing, so they cannot match anything.
            foreach (var row in rows.Where(r => !string.IsNullOrWhiteSpace(r.Name)))
            {
                var key = Norm(row.Name);
                if (!parsedLedgers.TryGetValue(key, out var pl)) continue;

                decimal bal;
                // Debits are positive and credits negative, and the closing balance wins when
                // present: a closing credit of 500 gives -500, while a null closing with a debit
                // opening of 200 gives 200.
                if (pl.ClosingBalance is { } closingBal) bal = pl.ClosingBalanceIsDebit ? closingBal : -closingBal;
                else bal = pl.OpeningBalanceIsDebit ? pl.OpeningBalance : -pl.OpeningBalance;

                // If two deleted ledgers share a key, the later row's time overwrites this entry,
                // while both rows still get list entries.
                deletedAtByName[key] = row.DeletedAtUtc;
                deleted.Add(new TallyDeletedInErpDto("Ledgers", pl.Name.Trim(), pl.ParentGroupName, bal, row.DeletedAtUtc));
            }
        }

        if (parsedGroups.Count > 0)
        {
            var rows = await _db.AccountGroups.IgnoreQueryFilters().AsNoTracking()
                .Where(g => g.CompanyId == cid && g.IsDeleted)
                .Select(g => new { g.Name, g.DeletedAtUtc })
                .ToListAsync(ct);

            foreach (var row in rows.Where(r => !string.IsNullOrWhiteSpace(r.Name)))
            {
                var key = Norm(row.Name);
                if (!parsedGroups.TryGetValue(key, out var pg)) continue;

                // Groups carry no balance, so the amount is fixed at zero.
                deleted.Add(new TallyDeletedInErpDto("Groups", pg.Name.Trim(), pg.ParentName, 0m, row.DeletedAtUtc));
            }
        }

        if (parsedStockItems.Count > 0)
        {
            var rows = await _db.StockItems.IgnoreQueryFilters().AsNoTracking()
                .Where(i => i.CompanyId == cid && i.IsDeleted)
                .Select(i => new { i.Name, i.DeletedAtUtc })
                .ToListAsync(ct);

            foreach (var row in rows.Where(r => !string.IsNullOrWhiteSpace(r.Name)))
            {
                var key = Norm(row.Name);
                if (!parsedStockItems.TryGetValue(key, out var ps)) continue;

                // For stock items the amount column holds the parsed opening quantity.
                deleted.Add(new TallyDeletedInErpDto("Stock items", ps.Name.Trim(), ps.StockGroupName, ps.OpeningQty, row.DeletedAtUtc));
            }
        }

        // The list is sorted by category, then by name ignoring case.
        return (deleted.OrderBy(i => i.Category).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList(), deletedAtByName);
    }
}
