/*
 * Returns April 1 of the financial year that contains the given date.
 */
namespace BranoRel.Application.Features.Reports.Common;

public static class FinancialYearHelper
{
    /// <summary>
    /// Dates from January through March belong to the year that began the previous April.
    /// </summary>
    public static DateOnly GetCurrentFinancialYearStart(DateOnly referenceDate)
        => new DateOnly(
            referenceDate.Month >= 4 ? referenceDate.Year : referenceDate.Year - 1,
            4,
            1);
}
