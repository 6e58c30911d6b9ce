/*
 * Immutable input records for one company's month: a save input carrying the planned costs and a
 * list of target line items, and an update input carrying actual costs. Item records default
 * production quantity and cost rate to zero and both stock references to null, so callers may omit
 * them. Overheads may arrive as raw JSON, as a name-to-amount dictionary, or both.
 */
namespace BranoRel.Application.Features.AddOns.Targets.Dtos;

/// <summary>A single Target line item supplied by the client.</summary>
public record MonthlyTargetItemInput(
    string ItemCategoryName,
    decimal TargetSalesQuantity,
    decimal AvgSellingPrice,
    decimal ExpectedGpPercent,
    decimal TargetProductionQuantity = 0m,
    Guid? StockItemId = null,
    Guid? StockItemGroupId = null,
    decimal AvgCostRate = 0m);

/// <summary>Input for saving the core monthly budget of one month.</summary>
public record SaveMonthlyTargetCommandDto(
    Guid CompanyId,
    int Year,
    int Month,
    BranoRel.Domain.Entities.AddOns.TargetGranularity Granularity,
    decimal ExpectedLabourCost,
    decimal ExpectedElectricityCost,
    decimal ExpectedOtherExpenses,
    decimal ExpectedGroupExpenses,
    List<MonthlyTargetItemInput> Items,
    string? CustomOverheadsJson = null,
    Dictionary<string, decimal>? CustomOverheads = null,
    Guid? ElectricityLedgerId = null);

/// <summary>
/// Unlike the expected costs in the save input, each actual cost here is nullable, so a caller can
/// supply any subset of them.
/// </summary>
public record UpdateMonthlyActualExpensesDto(
    Guid CompanyId,
    int Year,
    int Month,
    decimal? ActualLabourCost,
    decimal? ActualElectricityCost,
    decimal? ActualOtherExpenses,
    decimal? ActualGroupExpenses,
    Guid? ElectricityLedgerId = null);
