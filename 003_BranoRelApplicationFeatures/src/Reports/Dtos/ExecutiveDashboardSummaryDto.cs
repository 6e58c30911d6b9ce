/*
 * Holds one company's dashboard figures as of DataAsOn, pairing each period (day, week, month,
 * financial year) with the preceding one for comparison.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// ItemGroupName defaults to null, so callers may omit it.
/// </summary>
public record ExecutiveDashboardSummaryDto(
    string CompanyName,
    DateTime DataAsOn,
    PeriodMetricsDto ThisDay,
    PeriodMetricsDto PrevDay,
    PeriodMetricsDto ThisWeek,
    PeriodMetricsDto PrevWeek,
    PeriodMetricsDto ThisMonth,
    PeriodMetricsDto PrevMonth,
    PeriodMetricsDto ThisFinYear,
    PeriodMetricsDto PrevFinYear,
    string? ItemGroupName = null
);
