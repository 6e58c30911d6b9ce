using BranoRel.Application.Common;
using BranoRel.Application.Features.Reports.Common;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Shared arithmetic for the combined group reports.
/// </summary>
public static class GroupReportMath
{
    /// <summary>
    /// Deliberately generous. The per-company reports keep their own ceiling for
    /// themselves, so a period a single company would accept is also one a group
    /// of them accepts.
    /// </summary>
    public const int MaxPeriodDays = 3660;

    /// <summary>
    /// How lines from different companies are recognised as the same line. Ledger
    /// names are per company, so "Stores", "STORES" and " Stores " are one ledger.
    /// </summary>
    public static string Key(string? text) => (text ?? string.Empty).Trim().ToUpperInvariant();

    public static (DateOnly From, DateOnly To) Period(DateOnly? fromDate, DateOnly? to)
    {
        // With no end date the period ends today. With no start date it begins at the start of the
        // financial year that contains the end date.
        var end = to ?? BusinessClock.Today;
        var begin = fromDate ?? FinancialYearHelper.GetCurrentFinancialYearStart(end);
        // Equal dates are accepted: a one-day period is a valid statement, and
        // several reports treat them that way.
        return begin <= end ? (begin, end) : (end, begin);
    }

    public static GroupReportHeaderDto Header<T>(GroupDefinition group,
        IReadOnlyList<GroupMemberResult<T>> results, DateOnly? fromDate, DateOnly to)
    {
        // The header lists every member, including failed ones. A member's error text is shown
        // only when it failed.
        var companies = results.Select(r => new GroupReportCompanyDto(
                r.Member.CompanyId, r.Member.Name, r.Ok, r.Ok ? null : r.Error))
            .ToList();

        var warnings = new List<string>();
        var skipped = results.Where(r => !r.Ok).Select(r => r.Member.Name).ToList();
        if (skipped.Count > 0)
        {
            // Failed members are also named in one warning line, because their figures are missing
            // from every total.
            warnings.Add("Not included in the totals (figures could not be loaded): " + string.Join(", ", skipped) + ".");
        }
        return new GroupReportHeaderDto(group.GroupId, group.GroupName, fromDate, to, companies, warnings);
    }

    public static decimal[] NewColumns(int count) => new decimal[count];

    public static decimal Sum(IEnumerable<decimal> values) => values.Sum();
}
