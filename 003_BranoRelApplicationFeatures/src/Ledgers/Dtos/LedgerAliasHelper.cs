/*
 * Converts between a semicolon-separated alias string and a list of aliases, trimming entries and
 * dropping blanks in both directions.
 */
namespace BranoRel.Application.Features.Ledgers.Dtos;

public static class LedgerAliasHelper
{
    public static IReadOnlyList<string> Parse(string? aliases)
    {
        if (string.IsNullOrWhiteSpace(aliases)) return Array.Empty<string>();
        return aliases.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    public static string? Format(IEnumerable<string> aliases)
    {
        var list = aliases?.Select(a => a.Trim())
            .Where(a => a.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Case-insensitive duplicates keep their first spelling, so ["a", " A ", ""] formats as
        // "a"; an empty result becomes null.
        return list is { Count: > 0 } ? string.Join(';', list) : null;
    }
}
