namespace BranoRel.Application.Features.Inventory.Dtos;

/// <summary>
/// Converts the aliases of a <see cref="Domain.Entities.Inventory.StockItem"/> to and from their
/// semicolon-separated column. Formatting stores trimmed, case-insensitively de-duplicated names, and an
/// empty list as null.
/// </summary>
public static class StockItemAliasHelper
{
    public static IReadOnlyList<string> Parse(string? aliases)
    {
        if (string.IsNullOrWhiteSpace(aliases))
            return [];
        // Trimming and dropping empty entries makes "a; ;b;" parse to two names, a and b.
        return aliases.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    public static string? Format(IEnumerable<string> aliases)
    {
        // A null list is treated as empty, so it formats to null.
        var cleaned = (aliases ?? Enumerable.Empty<string>())
            .Select(a => a.Trim())
            .Where(a => a.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return cleaned.Count == 0 ? null : string.Join(';', cleaned);
    }
}
