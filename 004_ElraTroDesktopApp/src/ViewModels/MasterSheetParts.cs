using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// How the master sheet sends a long list to the server in parts: the part ranges, which kinds go
/// whole, the message for a refused part and the duplicate names across parts.
/// </summary>
public static class MasterSheetParts
{
    // Rows of these kinds may name another row of the same list as their parent (or base unit),
    // so the list must reach the server whole.
    private static readonly HashSet<string> Whole = new(StringComparer.OrdinalIgnoreCase)
        { "AccountGroups", "StockItemGroups", "StockCategories", "Units" };

    public static bool SaveInOnePiece(string kindKey) => Whole.Contains(kindKey);

    public static bool CheckInOnePiece(string kindKey) => Whole.Contains(kindKey);

    /// <summary>Consecutive (start, count) ranges of at most <paramref name="size"/> rows covering 0..total-1.</summary>
    public static List<(int Start, int Count)> Split(int total, int size)
    {
        var parts = new List<(int Start, int Count)>();
        for (var start = 0; start < total; start += size)
            parts.Add((start, Math.Min(size, total - start)));
        return parts;
    }

    /// <summary>The error for a refused part: the rows before it are saved, it and the rest are kept.</summary>
    public static string PartFailed(int start, int total, int from, int to, string? reason) =>
        (start > 0 ? $"Rows 1-{start} of {total} were saved. " : string.Empty)
        + $"Rows {from}-{to} of {total} were not saved: {reason} "
        + "These rows and the ones after them are kept - correct and save again.";

    /// <summary>The index of the first row of each name (trimmed, any case), in list order.</summary>
    public static List<int> FirstOfEachName(IReadOnlyList<string> names)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var firsts = new List<int>();
        for (var i = 0; i < names.Count; i++)
            if (seen.Add(names[i].Trim())) firsts.Add(i);
        return firsts;
    }

    /// <summary>
    /// Rows checked as "Create" whose name an earlier row (not refused with "Error") already has:
    /// a later part does not know the earlier one, so saving will skip them.
    /// </summary>
    public static List<int> RepeatedAcrossParts(IReadOnlyList<(string Name, string Status)> rows)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var repeated = new List<int>();
        for (var i = 0; i < rows.Count; i++)
        {
            var name = (rows[i].Name ?? string.Empty).Trim();
            if (rows[i].Status == "Create" && seen.Contains(name)) repeated.Add(i);
            else if (rows[i].Status != "Error") seen.Add(name);
        }
        return repeated;
    }
}
