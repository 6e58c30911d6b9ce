namespace ElraTro.Desktop.Core.Reports;

/// <summary>Highlight tone of a variance check.</summary>
public enum VarianceTone { None, Good, Adverse }

/// <summary>
/// The compare view's highlight, decided in one place so the screen and a report
/// cannot disagree about what counts as worth looking at.
///
/// <para>A tone carries the direction: a fall in a cost line is good, a fall in
/// revenue adverse.</para>
/// </summary>
public readonly record struct VarianceResult(VarianceTone Tone, decimal? Percent, decimal Diff);

public static class TradingPlVariance
{
    /// <summary>The threshold choices, as percentages.</summary>
    public static readonly IReadOnlyList<int> Thresholds = [10, 20, 30, 50];

    /// <summary>
    /// Which way a fluctuation is read. Closing stock, incomes, results and ratios up
    /// is good; opening stock and the expenses up is bad.
    /// </summary>
    public static bool HigherIsBetter(string key, TradingPlRowKind kind)
    {
        // Opening stock is checked before the kind tests, so it reads as a cost even though it is
        // a stock row.
        if (key == "stock:opening") return false;   // Opening stock is a debit.
        if (key == "stock:closing" || kind == TradingPlRowKind.Result || kind == TradingPlRowKind.Ratio) return true;
        // The section comes from the key prefix, so leaf and group rows such as "ie:l:…" take
        // their section's direction.
        var root = key.Split(':')[0];
        return root is not ("purchase" or "de" or "ie" or "gc");
    }

    /// <summary>
    /// Materiality floor for a P&amp;L line: 0.1% of the given sales figure, no less
    /// than 1. Small statements still see line-by-line changes, large statements
    /// only see figures with real weight.
    /// </summary>
    public static decimal MaterialityFloor(decimal sales) =>
        Math.Max(1m, Math.Abs(sales) * 0.001m);

    /// <summary>A fluctuation past the threshold, coloured by direction and by whether that direction is good.</summary>
    /// <param name="floor">
    /// Ignore amounts below this. Without it the percentages are pure noise — a
    /// zero-based row flags every cent. The caller passes a scale-relative floor;
    /// <paramref name="isRatio"/> rows (percentages, not amounts) carry a fixed
    /// half-point floor.
    /// </param>
    public static VarianceResult Compare(decimal current, decimal previous, bool higherIsBetter, decimal thresholdPercent, decimal floor = 0m, bool isRatio = false)
    {
        var diff = current - previous;
        // No percentage against a zero base; the tone still applies.
        decimal? percent = previous == 0 ? null : diff * 100m / Math.Abs(previous);

        // A caller floor below 1 is raised to 1; ratio rows ignore the caller floor and use 0.5
        // points.
        var floorNumeric = isRatio ? 0.5m : Math.Max(1m, floor);
        if (Math.Abs(diff) < floorNumeric)
            return new VarianceResult(VarianceTone.None, percent, diff);
        // Against a zero base, any nonzero current figure counts as past the threshold.
        if (!(percent.HasValue ? Math.Abs(percent.Value) >= thresholdPercent : current != 0))
            return new VarianceResult(VarianceTone.None, percent, diff);

        // Good when the direction of the move matches higherIsBetter, otherwise adverse.
        var grew = diff > 0 == higherIsBetter;
        return new VarianceResult(grew ? VarianceTone.Good : VarianceTone.Adverse, percent, diff);
    }

    /// <summary>
    /// Same days a year back, or the immediately preceding period: as many whole
    /// months when the range is whole months, else as many days.
    /// </summary>
    public static (DateOnly From, DateOnly To) ComparisonPeriod(DateOnly from, DateOnly to, bool lastYear)
    {
        if (lastYear)
        {
            // The day is clamped to the month length, so 29 Feb maps to 28 Feb the year before.
            DateOnly Back(DateOnly d) =>
                new(d.Year - 1, d.Month, Math.Min(d.Day, DateTime.DaysInMonth(d.Year - 1, d.Month)));
            return (Back(from), Back(to));
        }

        var whole = from.Day == 1 && to.Day == DateTime.DaysInMonth(to.Year, to.Month);
        if (whole)
        {
            // For example, 1 Apr to 30 Jun is 3 months, so it is compared with 1 Jan to 31 Mar.
            var months = (to.Year - from.Year) * 12 + (to.Month - from.Month) + 1;
            return (from.AddMonths(-months), from.AddDays(-1));
        }

        // Same day count ending the day before from; for example, 10–19 May compares with 30 Apr
        // to 9 May.
        var length = to.DayNumber - from.DayNumber + 1;
        var end = from.AddDays(-1);
        return (end.AddDays(-(length - 1)), end);
    }
}
