using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElraTro.Desktop.Core.Vouchers;

/// <summary>One output component of a production batch: stock, output qty, planned cost, and the warehouse the goods land in.</summary>
public sealed record LossComponent(Guid StockItemId, decimal Quantity, decimal Rate, string Location);

/// <summary>A computed loss line: stock item, lost quantity, rate, value and tagged narration.</summary>
public sealed record LossLine(Guid StockItemId, decimal Quantity, decimal Rate, decimal Amount, string Narration);

/// <summary>
/// Domain logic for Production loss — a percentage (0 up to, but not including, 100) of the batch that didn't come out sellable.
/// The loss is spread across the batch's output components' stock.
/// </summary>
public static class ProductionLoss
{
    /// <summary>Narration marker tagging loss lines.</summary>
    public const string Tag = "Production Loss";

    /// <summary>Loss percentage a line carries in its narration: <c>Production Loss 3%</c>.</summary>
    private static readonly Regex Saved = new(@"^Production Loss\s+([\d.]+)%", RegexOptions.Compiled);

    /// <summary>
    /// Upper bound is exclusive: a 100% loss is rejected here and by ParsePercent.
    /// </summary>
    public static bool IsValidPercent(decimal p) => p >= 0m && p < 100m;

    /// <summary>
    /// Uses the invariant culture and at most 3 decimals, so the text round-trips through
    /// ParsePercent: 2.50 becomes "2.5".
    /// </summary>
    public static string PercentText(decimal p) => Math.Round(p, 3).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The loss lines: each component's own quantity × the percentage, valued at the component's rate.
    /// </summary>
    public static IReadOnlyList<LossLine> Lines(IEnumerable<LossComponent> components, decimal percent)
    {
        // Zero and out-of-range percentages both yield no lines rather than zero-valued ones.
        if (!IsValidPercent(percent) || percent == 0m)
            return [];

        // Components with an empty stock id or a non-positive quantity are dropped before any
        // rounding, so they never produce a line.
        return components
            .Where(c => c.StockItemId != Guid.Empty && c.Quantity > 0)
            .Select(c =>
            {
                // Quantity is rounded to 3 places before valuing, so the amount is priced on the
                // rounded quantity: 7 × 3% = 0.21 at rate 12.5 gives 2.63.
                var qty = Math.Round(c.Quantity * percent / 100m, 3, MidpointRounding.AwayFromZero);
                return new LossLine(
                    c.StockItemId,
                    qty,
                    c.Rate,
                    Math.Round(qty * c.Rate, 2, MidpointRounding.AwayFromZero),
                    $"{Tag} {PercentText(percent)}% [Location: { (string.IsNullOrWhiteSpace(c.Location) ? "Raw Materials" : c.Location) }]");
            })
            .Where(l => l.Quantity > 0)
            .ToList();
    }

    /// <summary>What the spread is worth: the sum of the lines' amounts.</summary>
    public static decimal Value(IEnumerable<LossLine> lines) => Math.Round(lines.Sum(l => l.Amount), 2, MidpointRounding.AwayFromZero);

    /// <summary>The loss percentage a line's narration carries: <c>Production Loss 3%</c> → 3.</summary>
    public static decimal? ParsePercent(string? narration)
    {
        // The pattern is anchored at the start, so a tag later in the narration is not read; a
        // null narration simply fails to match.
        var m = Saved.Match(narration ?? string.Empty);
        return m.Success
            && decimal.TryParse(m.Groups[1].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var p)
            && IsValidPercent(p)
            ? p
            : null;
    }
}
