/*
 * Immutable dashboard result holding a report header, an as-on date, and separate period and
 * position lists.
 */
namespace BranoRel.Application.Features.GroupCompanies;

public record GroupDashboardDto(
    GroupReportHeaderDto Header,
    DateOnly AsOnDate,
    IReadOnlyList<GroupDashboardPeriodDto> Periods,
    IReadOnlyList<GroupDashboardPositionDto> Positions);
