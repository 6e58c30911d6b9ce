/*
 * Immutable records carry a cash-flow report as inflow, outflow and net figures for each month,
 * plus totals for the whole period.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

public record CashFlowMonthDto(
    string   MonthLabel,
    DateOnly MonthStart,
    decimal  Inflow,
    decimal  Outflow,
    decimal  NetFlow
);

public record CashFlowDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<CashFlowMonthDto> Months,
    decimal TotalInflow,
    decimal TotalOutflow,
    decimal TotalNetFlow
);
