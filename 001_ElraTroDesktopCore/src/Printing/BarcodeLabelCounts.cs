namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// Turns item quantity lines into label counts: quantities of the same item
/// add up; a whole total prints that many labels, anything else prints one.
/// </summary>
public static class BarcodeLabelCounts
{
    public static IReadOnlyList<(Guid, int)> FromLines(IEnumerable<(Guid, decimal)> lines)
    {
        var totals = new List<(Guid Id, decimal Qty)>();
        foreach (var (id, qty) in lines ?? Array.Empty<(Guid, decimal)>())
        {
            // Lines with an empty id or a quantity of zero or less print no labels.
            if (id == Guid.Empty || qty <= 0)
            {
                continue;
            }
            var idx = totals.FindIndex(t => t.Id == id);
            if (idx < 0)
            {
                totals.Add((id, qty));
            }
            else
            {
                totals[idx] = (id, totals[idx].Qty + qty);
            }
        }
        // Only a whole total that fits in an int gives that many labels; 2.5 gives 1, and 3 split
        // as 1.5 + 1.5 gives 3.
        return totals
            .Select(t => (t.Id, t.Qty == decimal.Truncate(t.Qty) && t.Qty <= int.MaxValue ? (int)t.Qty : 1))
            .ToList();
    }
}
