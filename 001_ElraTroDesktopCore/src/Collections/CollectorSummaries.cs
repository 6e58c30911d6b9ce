namespace ElraTro.Desktop.Core.Collections;

/// <summary>One receipt as seen by the collector summary.</summary>
/// <param name="Id">The receipt's identity.</param>
/// <param name="Number">The receipt number.</param>
/// <param name="Date">The receipt date.</param>
/// <param name="Collector">The collector's name as recorded.</param>
/// <param name="Status">Collected, HandedOver or Cancelled.</param>
/// <param name="Total">The amount taken.</param>
/// <param name="HandedOverAmount">The amount recorded handed back, if any.</param>
public sealed record CollectorReceipt(
    Guid Id, string Number, DateOnly Date, string Collector, string Status, decimal Total, decimal? HandedOverAmount);

/// <summary>The drawer total held by one collector - carried on a receipt made under their name, or
/// awaiting their hand-over - with what has been recorded handed back. Who gave an amount is recorded
/// per receipt; this is the control that shows which collector the outstanding cash is still with, so a
/// figure the drawer does not hold can be traced to who has it.</summary>
/// <param name="Collector">The collector's name as recorded.</param>
/// <param name="Receipts">Receipts logged under that name in the period.</param>
/// <param name="Collected">Total taken by those receipts.</param>
/// <param name="HandedOver">Of that, the portion the collector gave back to the clinic.</param>
/// <param name="Pending">The drawer receipts not yet handed over, oldest first.</param>
/// <param name="PendingAmount">The total of the pending receipts.</param>
/// <param name="OldestPending">The date of the oldest pending receipt, if any.</param>
public sealed record CollectorSummary(
    string Collector, int Receipts, decimal Collected, decimal HandedOver,
    IReadOnlyList<CollectorReceipt> Pending, decimal PendingAmount, DateOnly? OldestPending);

/// <summary>The drawer collections still to hand over, grouped by who recorded them so the outstanding
/// balance is owned by a name. A cash payment is recorded against a receipt and may stay with the
/// collector until they hand the cash over. Pure.</summary>
public static class CollectorSummaries
{
    /// <summary>A receipt with nothing handed over yet.</summary>
    public const string Collected = "Collected";

    /// <summary>The collector has put the money back in the clinic's drawer.</summary>
    public const string HandedOver = "HandedOver";

    /// <summary>Cancelled - it took nothing and holds nothing, so it appears nowhere.</summary>
    public const string Cancelled = "Cancelled";

    /// <summary>The grouping key for a collector's name: trimmed, single-spaced and case-folded, so
    /// names differing only in case or spacing are one person.</summary>
    public static string Key(string? name)
        => Tidy(name).ToLowerInvariant();

    private static string Tidy(string? name)
        => string.Join(' ', (name ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// Every sum is rounded to paise half away from zero, so 10.005 becomes 10.01.
    /// </summary>
    private static decimal R2(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>Folds a period of receipts and the pending backlog into one row per collector.</summary>
    /// <param name="period">Every receipt in the period, whatever its status; cancelled ones are
    /// dropped, held or handed over they took cash that a collector carries.</param>
    /// <param name="pending">The outstanding drawer backlog, regardless of the period.</param>
    public static IReadOnlyList<CollectorSummary> Summarise(
        IEnumerable<CollectorReceipt> period, IEnumerable<CollectorReceipt> pending)
    {
        // Rows are keyed by the folded name, so "Ravi  Kumar" and "ravi kumar" share one row,
        // which keeps the first display name seen.
        var map = new Dictionary<string, (string Name, int Count, decimal Gross, decimal HandedOver, List<CollectorReceipt> Held)>();
        foreach (var r in period)
        {
            if (r.Status == Cancelled) continue;
            var bucket = Bucket(r.Collector, map);
            // Tuples in the dictionary are values, so the updated row must be written back; Held
            // is the same list throughout.
            map[Key(r.Collector)] = (bucket.Name, bucket.Count + 1, R2(bucket.Gross + r.Total),
                r.Status == HandedOver ? R2(bucket.HandedOver + (r.HandedOverAmount ?? 0m)) : bucket.HandedOver,
                bucket.Held);
        }

        var seen = new HashSet<Guid>();
        foreach (var r in pending)
        {
            // Only receipts still with the collector are held; handed-over or cancelled entries in
            // the backlog are ignored.
            if (r.Status != Collected) continue;
            // The backlog may list the same receipt twice, and it is counted once by its Id.
            if (!seen.Add(r.Id)) continue;
            // A backlog-only name still gets a row, with zero receipts and zero collected, so no
            // pending cash goes without an owner.
            Bucket(r.Collector, map).Held.Add(r);
        }

        return map.Values
            .Select(b =>
            {
                // Pending is oldest first, and the number breaks ties on a date, so OldestPending
                // is held[0].Date.
                var held = b.Held.OrderBy(p => p.Date).ThenBy(p => p.Number, StringComparer.Ordinal).ToList();
                return new CollectorSummary(
                    b.Name, b.Count, b.Gross, b.HandedOver, held,
                    R2(held.Sum(p => p.Total)),
                    held.Count > 0 ? held[0].Date : (DateOnly?)null);
            })
            .OrderByDescending(c => c.PendingAmount)
            .ThenByDescending(c => c.Collected)
            .ThenBy(c => c.Collector, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>The row for a collector, created on first sight so every drawer name is represented.</summary>
    private static (string Name, int Count, decimal Gross, decimal HandedOver, List<CollectorReceipt> Held) Bucket(
        string? name, Dictionary<string, (string Name, int Count, decimal Gross, decimal HandedOver, List<CollectorReceipt> Held)> map)
    {
        var key = Key(name);
        if (!map.TryGetValue(key, out var b))
        {
            var display = Tidy(name);
            // A blank or missing collector is grouped under one "Not recorded" row.
            b = (display.Length > 0 ? display : "Not recorded", 0, 0m, 0m, new List<CollectorReceipt>());
            map[key] = b;
        }
        return b;
    }

    /// <summary>Totals every row shows in the period, for a figure the front can reconcile back to the list.</summary>
    public static (decimal Collected, decimal HandedOver, decimal Outstanding) Totals(IEnumerable<CollectorSummary> list)
    {
        var rows = list.ToList();
        // Outstanding is the sum of pending amounts, which may include backlog receipts from
        // outside the period, so it need not equal Collected minus HandedOver.
        return (R2(rows.Sum(c => c.Collected)), R2(rows.Sum(c => c.HandedOver)), R2(rows.Sum(c => c.PendingAmount)));
    }
}
