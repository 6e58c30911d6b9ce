/*
 * Immutable record carrying one company's target for a given year and month: expected costs and
 * totals, nullable actual costs, per-item details, and optional custom overheads held as both a
 * JSON string and a dictionary.
 */
using BranoRel.Domain.Entities.AddOns;

namespace BranoRel.Application.Features.AddOns.Targets.Dtos;

/// <summary>
/// The totals are stored as passed in and never derived from the individual costs here, and the two
/// custom-overhead members are independent, so nothing in this record keeps them in agreement.
/// </summary>
public record MonthlyTargetSetupDto(
    Guid? Id,
    Guid CompanyId,
    int Year,
    int Month,
    TargetGranularity Granularity,
    decimal ExpectedLabourCost,
    decimal ExpectedElectricityCost,
    decimal ExpectedOtherExpenses,
    decimal ExpectedGroupExpenses,
    decimal TotalExpectedExpenses,
    decimal TotalExpectedSalesValue,
    decimal TotalExpectedGpAmount,
    decimal ExpectedMonthlyNetProfit,
    decimal? ActualLabourCost,
    decimal? ActualElectricityCost,
    decimal? ActualOtherExpenses,
    decimal? ActualGroupExpenses,
    List<MonthlyTargetItemDetailDto> Items,
    string? CustomOverheadsJson = null,
    Dictionary<string, decimal>? CustomOverheads = null,
    Guid? ElectricityLedgerId = null,
    string? ElectricityLedgerName = null
);
