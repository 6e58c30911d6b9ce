/*
 * Holds one company's row in a group target report: an inclusion flag and note, quantity and value
 * targets against achievements, and profit figures.
 */
namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Percentages and projected figures are stored as passed, not computed here.
/// </summary>
public record GroupTargetCompanyDto(
    Guid CompanyId,
    string Name,
    bool Included,
    string Note,
    bool HasTarget,
    decimal MonthlyTargetQty,
    decimal AchievedQtyTillDate,
    decimal QtyPerformancePercent,
    decimal MonthlyTargetValue,
    decimal TargetValueTillDate,
    decimal AchievedValueTillDate,
    decimal ExpectedMonthEndValue,
    decimal ValuePerformancePercent,
    decimal TargetGrossProfit,
    decimal ActualGrossProfitTillDate,
    decimal ExpectedNetProfit,
    decimal ActualNetProfitTillDate,
    decimal ProjectedMonthEndNetProfit);
