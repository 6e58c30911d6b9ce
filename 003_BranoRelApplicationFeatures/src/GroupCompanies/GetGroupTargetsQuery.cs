/*
 * Declares an immutable record that bundles a group report header, per-company target rows and
 * group-wide target, achievement and profit aggregates.
 */
using BranoRel.Shared.Constants;
using MediatR;
namespace BranoRel.Application.Features.GroupCompanies;
/// <summary>
/// Aggregates are supplied by whoever builds the record; none is computed from Companies here.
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
