using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Dtos;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Commands;

/// <summary>
/// Rejects a stock item alias (a second name an item is known by, e.g. an
/// abbreviation or a common spelling) that would collide with another stock
/// item's <i>primary name</i> or one of its <i>aliases</i>, so that a text
/// search never finds two different items for the same name.
/// </summary>
public static class StockItemAliasConflictChecker
{
    public static async Task EnsureNoConflictAsync(
        IApplicationDbContext db,
        Guid companyId,
        Guid? excludeStockItemId,
        IReadOnlyList<string> aliases,
        CancellationToken cancellationToken)
    {
        // With no aliases there is nothing to collide with, so the database is not queried.
        if (aliases.Count == 0)
            return;

        // Loads every other item of the company and compares in memory, because aliases are stored
        // packed in one column and must be parsed before comparing.
        var rows = await db.StockItems
                .AsNoTracking()
                .Where(s => s.CompanyId == companyId && (excludeStockItemId == null || s.Id != excludeStockItemId.Value))
                .Select(s => new { s.Name, s.Aliases })
                .ToListAsync(cancellationToken);

        // Case-insensitive, so "Bolt" and "BOLT" count as the same name.
        var takenPrimaryNames = new HashSet<string>(
            rows.Select(r => r.Name),
            StringComparer.OrdinalIgnoreCase);

        var takenAliases = new HashSet<string>(
            rows.SelectMany(r => StockItemAliasHelper.Parse(r.Aliases)),
            StringComparer.OrdinalIgnoreCase);

        // Stops at the first clash; a primary-name clash is reported ahead of an alias clash for
        // the same alias.
        foreach (var alias in aliases)
        {
            if (takenPrimaryNames.Contains(alias))
                throw new Shared.Exceptions.ConflictException(
                    $"Alias '{alias}' cannot be used - another stock item is already named '{alias}'.");
            if (takenAliases.Contains(alias))
                throw new Shared.Exceptions.ConflictException(
                    $"Alias '{alias}' is already used by another stock item.");
        }
    }
}
