namespace ElraTro.Desktop.Core.Settings;

/// <summary>Column order persistence for grids whose detail columns are reorderable: one
///  comma-separated string of data-model indexes.</summary>
public static class ColumnOrder
{
    /// <summary>Parse a saved order onto the movable (detail) columns: valid indexes first in
    ///  saved order, duplicates dropped, movable indexes not yet saved appended in default order.
    ///  Never empty while movable is not.</summary>
    public static List<int> Parse(string? saved, IReadOnlyList<int> movable)
    {
        var order = new List<int>();
        foreach (var part in (saved ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (int.TryParse(part, out var value) && movable.Contains(value) && !order.Contains(value))
                order.Add(value);
        // New movable columns that are missing from the saved string are added at the end. Saved
        // indexes that are no longer movable are dropped above.
        foreach (var value in movable)
            if (!order.Contains(value)) order.Add(value);
        return order;
    }

    public static string Format(IEnumerable<int> order) => string.Join(",", order);

    /// <summary>DisplayIndex assignment plan: the column order[i] gets movable[i]'s slot, every
    ///  other column keeps its own.</summary>
    public static int[] Map(IReadOnlyList<int> order, IReadOnlyList<int> movable, int total)
    {
        var display = Enumerable.Range(0, total).ToArray();
        // This assumes every order[i] is less than total. A column placed this way takes the i-th
        // movable display slot.
        for (var i = 0; i < movable.Count && i < order.Count; i++) display[order[i]] = movable[i];
        return display;
    }

    /// <summary>Target display indexes for a saved placement, in ascending index order: negative
    ///  indexes are skipped, the rest are clamped between minIndex and the last column.</summary>
    public static List<(T Placed, int Slot)> PlacementSequence<T>(IEnumerable<(T Placed, int Index)> saved, int minIndex, int count)
        => saved.Where(s => s.Index >= 0).OrderBy(s => s.Index)
            .Select(s => (s.Placed, Math.Clamp(s.Index, Math.Min(minIndex, Math.Max(0, count - 1)), Math.Max(0, count - 1)))).ToList();

    /// <summary>Swap the column with its neighbour in display order; unchanged at either end or
    ///  when the column is unknown to the order.</summary>
    public static List<int> Move(IReadOnlyList<int> order, int column, int step)
    {
        var next = order.ToList();
        var i = next.IndexOf(column);
        var j = i + step;
        // An unknown column gives i = -1 and returns an unchanged copy. The result is always a new
        // list.
        if (i < 0 || j < 0 || j >= next.Count) return next;
        (next[i], next[j]) = (next[j], next[i]);
        return next;
    }
}
