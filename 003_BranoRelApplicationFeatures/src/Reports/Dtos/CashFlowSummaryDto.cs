/*
 * Records carry a period's cash-flow summary: named group amounts and a total, kept separately for
 * inflows and outflows.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

public record CashFlowSummaryLineDto(
    string GroupName,
    decimal Amount
);

public record CashFlowSummaryDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<CashFlowSummaryLineDto> InflowLines,
    decimal TotalInflow,
    IReadOnlyList<CashFlowSummaryLineDto> OutflowLines,
    decimal TotalOutflow
);
