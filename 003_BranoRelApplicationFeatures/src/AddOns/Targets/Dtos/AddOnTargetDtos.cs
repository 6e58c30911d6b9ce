/*
 * Immutable record shapes for a monthly gross and net profit summary: a named custom overhead
 * amount, and a result that sets target figures beside actuals to date and projected month-end
 * values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BranoRel.Application.Features.AddOns.Targets.Dtos;

// ── Monthly GP/NP compute ────────────────────────────────────────────────────

/// <summary>One custom overhead line.</summary>
/// <param name="Name">Display label.</param>
/// <param name="Amount">Calculated amount.</param>
public record CustomOverheadLineDto(string Name, decimal Amount);

/// <summary>
/// The four per-category actual costs are nullable, so they may hold no value, while every total
/// beside them always holds a number. The last four parameters have defaults, so a caller may omit
/// custom overheads (a null list and a zero total) and both GP percentages.
/// </summary>
public record MonthlyGpNpResultDto(
    decimal TargetGrossProfit,
    decimal ExpectedLabourCost,
    decimal ExpectedElectricityCost,
    decimal ExpectedOtherExpenses,
    decimal ExpectedGroupExpenses,
    decimal TotalExpectedExpenses,
    decimal ExpectedNetProfit,
    decimal ActualSalesValueTillDate,
    decimal ActualGrossProfitTillDate,
    decimal? ActualLabourCost,
    decimal? ActualElectricityCost,
    decimal? ActualOtherExpenses,
    decimal? ActualGroupExpenses,
    decimal TotalActualExpensesTillDate,
    decimal ActualNetProfitTillDate,
    decimal ProjectedMonthEndSalesValue,
    decimal ProjectedMonthEndGrossProfit,
    decimal ProjectedMonthEndExpenses,
    decimal ProjectedMonthEndNetProfit,
    System.Collections.Generic.List<CustomOverheadLineDto>? CustomOverheads = null,
    decimal CustomOverheadsTotal = 0m,
    decimal TargetGpPercent = 0m,
    decimal ActualGpPercent = 0m);
