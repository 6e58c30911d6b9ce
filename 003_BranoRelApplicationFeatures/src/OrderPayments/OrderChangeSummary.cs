using BranoRel.Domain.Entities.Accounting;
using BranoRel.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.OrderPayments;

/// <summary>
/// Describe exactly what changed between a voucher's old saved lines
/// and the new ones — added / removed / quantity / rate — instead of
/// the vague "updated".
/// </summary>
public static class OrderChangeSummary
{
    /// <summary>
    /// Above this count Join shows the first six and a count of the rest.
    /// </summary>
    private const int MaxLinesShown = 6;

    /// <summary>
    /// Collapsed per-item view of a line set. Several lines may share an
    /// item — e.g. the same product booked at two rates — and the quantity is
    /// then the SUM of those lines, with <see cref="Rate"/> the
    /// quantity-weighted average. Collapsing per item removes the sort order
    /// from the comparison entirely.
    /// </summary>
    private sealed record Group(decimal Quantity, decimal Rate, decimal Amount);

    private static Dictionary<Guid, Group> Collapse(IEnumerable<OrderLineSnapshot> lines) =>
        lines.GroupBy(l => l.StockItemId).ToDictionary(g => g.Key, g =>
        {
            var qty  = g.Sum(x => x.Quantity);
            var amt  = g.Sum(x => x.Amount);
            // Rate is the quantity-weighted average, e.g. 2 @ 100 and 3 @ 110 give 530 / 5 = 106.
            // With zero or negative total quantity the first line's own rate is kept rather than
            // dividing.
            var rate = qty > 0 ? Math.Round(amt / qty, 4, MidpointRounding.AwayFromZero) : g.First().Rate;
            return new Group(qty, rate, amt);
        });

    private static string Qty(decimal q) => q.ToString("0.###");
    private static string Money(decimal m) => $"₹{m:N2}";

    public static List<string> Describe(
        IEnumerable<OrderLineSnapshot> before,
        IEnumerable<OrderLineSnapshot> after,
        IReadOnlyDictionary<Guid, string> names)
    {
        // A missing or blank name falls back to "an item", so unknown ids still produce a readable
        // note.
        string Name(Guid id) => names.TryGetValue(id, out var n) && !string.IsNullOrWhiteSpace(n)
            ? n! : "an item";

        var o = Collapse(before);
        var n = Collapse(after);
        var changes = new List<string>();

        foreach (var (id, cur) in n)
        {
            if (!o.TryGetValue(id, out var old))
            {
                changes.Add($"{Name(id)} added ({Qty(cur.Quantity)} @ {Money(cur.Rate)})");
                continue;
            }

            var delta = new List<string>();
            // Quantities are compared exactly, so any change in the summed quantity is reported
            // even if it prints the same under the three-decimal format.
            if (old.Quantity != cur.Quantity)
                delta.Add($"quantity {Qty(old.Quantity)} → {Qty(cur.Quantity)}");
            // Rates are compared with a half-paisa tolerance because averaged rates carry four
            // decimals; a drift below 0.005 would print identical two-decimal values on both
            // sides.
            if (Math.Abs(old.Rate - cur.Rate) >= 0.005m)
                delta.Add($"rate {Money(old.Rate)} → {Money(cur.Rate)}");

            if (delta.Count > 0)
                changes.Add($"{Name(id)}: " + string.Join(", ", delta));
        }

        // Removals are listed after all additions and edits, in the old set's key order.
        foreach (var id in o.Keys.Where(id => !n.ContainsKey(id)))
            changes.Add($"{Name(id)} removed");

        return changes;
    }

    /// <summary>Joins change lines, capping the count so the one-line
    /// description stays readable.</summary>
    public static string Join(IReadOnlyList<string> changes) => changes.Count <= MaxLinesShown
        ? string.Join("; ", changes)
        : $"{string.Join("; ", changes.Take(MaxLinesShown))}; and {changes.Count - MaxLinesShown} more changes";


    public static async Task<OrderValue> ValueAsync(
        IApplicationDbContext db, Guid orderVoucherId,
        IEnumerable<(Guid Item, decimal Rate)> lines, CancellationToken ct)
    {
        var l = lines.ToList();

        var ids = l.Select(x => x.Item).Distinct().ToList();

        // With no items the stock lookup is skipped; items missing from the result get a null GST
        // rate.
        var gst = ids.Count == 0
            ? new Dictionary<Guid, decimal?>()
            : await db.StockItems.AsNoTracking()
                .Where(s => ids.Contains(s.Id))
                .Select(s => new { s.Id, s.GstRatePercent })
                .ToDictionaryAsync(s => s.Id, s => s.GstRatePercent, ct);

        // Without a checkout row both discounts count as zero.
        var checkout = await db.OrderCheckouts.FirstOrDefaultAsync(
            c => c.SalesOrderVoucherId == orderVoucherId, ct);

        return OrderValueMath.Compute(
            l.Select(x => (x.Rate, gst.GetValueOrDefault(x.Item))),
            checkout?.OfferDiscount ?? 0m,
            checkout?.PointsDiscount ?? 0m);
    }


    /// <summary>
    /// Status is filtered in the query; CountsAsPaid is applied only after loading, in memory.
    /// </summary>
    public static async Task<decimal> PaidAsync(
        IApplicationDbContext db, Guid orderVoucherId, CancellationToken ct) => OrderValueMath.Round2(
        (await db.OrderPayments.AsNoTracking()
            .Where(p => p.SalesOrderVoucherId == orderVoucherId
                     && p.Status == OrderPaymentStatus.Received)
            .ToListAsync(ct))
        .Where(p => p.CountsAsPaid)
        .Sum(p => p.Amount));
}
