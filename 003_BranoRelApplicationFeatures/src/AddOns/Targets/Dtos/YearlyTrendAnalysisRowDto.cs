namespace BranoRel.Application.Features.AddOns.Targets.Dtos;

/// <summary>A single monthly row within the Yearly Trend Analysis report.</summary>
public record YearlyTrendAnalysisRowDto(
    string  MonthLabel,
    int     Month,
    int     Year,
    decimal LastYearQty,
    decimal TargetQty,
    decimal TargetValue,
    decimal AchievedSalesQty,
    decimal AchievedValue,
    decimal QtyPercent,
    decimal ValuePercent,
    decimal ProductionQty,
    decimal UtilityBill,
    decimal ElectCostPerUnit);
