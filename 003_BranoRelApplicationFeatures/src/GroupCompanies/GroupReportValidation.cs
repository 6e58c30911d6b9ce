namespace BranoRel.Application.Features.GroupCompanies;

// ============================================================================
//  Group reports — shared request-shape validation
//
//  A period spans at most 3660 days between its two ends. An open end — no
//  from, or no to — is always valid.
// ============================================================================
internal static class GroupReportValidation
{
    public const string PeriodMessage = "Choose a period of at most 10 years.";

    public static bool PeriodOk(DateOnly? fromDate, DateOnly? to)
    {
        // Either end missing makes the period open, which always passes.
        if (fromDate is not { } from || to is not { } t) return true;
        // Abs makes the order of the ends irrelevant, so a reversed period is measured the same;
        // 3660 days apart passes, 3661 fails.
        return Math.Abs(t.DayNumber - from.DayNumber) <= 3660;
    }
}
