namespace BranoRel.Application.Features.AddOns.Targets.Dtos;

/// <summary>
/// Computed performance metrics.
/// </summary>
public record PerformanceSummaryDto(
    decimal MonthlyTargetQty,
    decimal TargetQtyTillDate,
    decimal AchievedQtyTillDate,
    decimal ExpectedMonthEndQty,
    decimal QtyPerformanceRatioPercent,
    
    decimal MonthlyTargetValue,
    decimal TargetValueTillDate,
    decimal AchievedValueTillDate,
    decimal ExpectedMonthEndValue,
    decimal ValuePerformanceRatioPercent,
    
    decimal EstimatedTargetPl,
    decimal ExpPlAsPerSaleAvgEom,
    decimal TargetPlTillThisMonth,
    decimal TargetPlTillDate,
    decimal ExpPlTillThisMonth,
    decimal YearlyPlTarget = 0m
);
