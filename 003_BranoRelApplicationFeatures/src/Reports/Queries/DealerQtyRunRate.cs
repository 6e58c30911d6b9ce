namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Month-to-date run-rate projection for the dealer qty-target dashboard ring.
///
///     Daily Run-Rate    = Running Quantity / Days Elapsed
///     Projected         = Daily Run-Rate × Days in Month
///     Performance %     = Projected / Expected Target × 100
///     On Track          = Performance % ≥ 90, otherwise Behind
///
/// Notes:
///  - No days elapsed → projected 0.
///  - Once the month is over, the projection is the running quantity itself.
///  - No target or no days elapsed → not rated rather than a fake 0%.
/// </summary>
public static class DealerQtyRunRate
{
    public const string OnTrack = "OnTrack";
    public const string Behind = "Behind";
    public const string NotRated = "NotRated";

    /// <summary>Performance % at or above which a dealer is on track for the month.</summary>
    public const decimal OnTrackThresholdPercent = 90m;

    /// <summary>Projected month-end quantity from the current running quantity.</summary>
    public static decimal Project(decimal runningQuantity, int daysElapsed, int daysInMonth)
    {
        if (daysElapsed <= 0) return 0m;
        // Negative running quantities are treated as zero, so a projection is never negative.
        var running = Math.Max(0m, runningQuantity);
        // Past the last day of the month the running total is already the month-end figure, so it
        // is returned unscaled. Example: 40 units on day 30 of 30 projects 40.
        if (daysElapsed >= daysInMonth) return Math.Round(running, 2, MidpointRounding.AwayFromZero);
        // Example: 30 units after 10 of 31 days is 3 per day, which projects 93.00.
        return Math.Round((running / daysElapsed) * daysInMonth, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Performance % + band for a projection against the expected target.
    /// Returns (null, NotRated) when there is no target or no days have elapsed.
    /// </summary>
    public static (decimal? PercentOfTarget, string Band) Evaluate(decimal projected, decimal expected, int daysElapsed)
    {
        // Zero days or a non-positive target would divide by zero or give a meaningless
        // percentage.
        if (daysElapsed <= 0 || expected <= 0m) return (null, NotRated);
        // Example: 93 projected against a target of 100 is 93.0%, which is on track.
        var pct = Math.Round((projected / expected) * 100m, 1, MidpointRounding.AwayFromZero);
        return (pct, pct >= OnTrackThresholdPercent ? OnTrack : Behind);
    }
}
