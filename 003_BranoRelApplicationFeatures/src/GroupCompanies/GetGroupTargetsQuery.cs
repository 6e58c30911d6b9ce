using BranoRel.Shared.Constants;
using MediatR;
namespace BranoRel.Application.Features.GroupCompanies;
/// <summary>
/// Asks for one month's sales target progress and profit across the member companies of an
/// organization; the result is wrapped per dashboard period.
/// </summary>
public class GetGroupTargetsQuery : IRequest<DashboardPeriodResult<GroupTargetsDto>>
{
    public required int OrganizationNo { get; init; }
    /// <summary>
    /// Defaults are read once when the object is built, so a query created just before midnight at
    /// month end keeps the old month.
    /// </summary>
    public int Year { get; init; } = DateTime.Today.Year;
    public int Month { get; init; } = DateTime.Today.Month;
    public string? Period { get; init; }
}
/// <summary>
/// Group-wide totals beside the per-company rows; CompaniesWithTarget counts only companies that
/// have a target.
/// </summary>
public record GroupTargetsDto(
    GroupReportHeaderDto Header,
    IReadOnlyList<GroupTargetCompanyDto> Companies,
    int CompaniesWithTarget,
    decimal TotalMonthlyTargetValue,
    decimal TotalTargetValueTillDate,
    decimal TotalAchievedValueTillDate,
    decimal TotalExpectedMonthEndValue,
    decimal ValuePerformancePercent,
    decimal TotalTargetGrossProfit,
    decimal TotalActualGrossProfitTillDate,
    decimal TotalExpectedNetProfit,
    decimal TotalActualNetProfitTillDate,
    decimal TotalProjectedMonthEndNetProfit);
