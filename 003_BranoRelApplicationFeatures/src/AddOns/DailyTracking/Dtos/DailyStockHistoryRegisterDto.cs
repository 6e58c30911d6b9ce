/*
 * Carries a daily stock history register for a date range, with column definitions, item rows
 * split into raw materials and finished stock, and per-date totals for each group.
 */
namespace BranoRel.Application.Features.AddOns.DailyTracking.Dtos;

public record DailyStockHistoryRegisterDto(
    DateOnly StartDate,
    DateOnly EndDate,
    List<DailyStockHistoryRegisterColumnDto> Columns,
    List<DailyStockHistoryItemRowDto> RawMaterials,
    List<DailyStockHistoryItemRowDto> FinishedStock,
    Dictionary<DateOnly, decimal> RawMaterialDailyTotals,
    Dictionary<DateOnly, decimal> FinishedStockDailyTotals);
