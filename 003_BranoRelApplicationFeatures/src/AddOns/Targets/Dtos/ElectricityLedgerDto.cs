/*
 * Declares two immutable positional records that only carry data: one pairs a company and month
 * with an optional electricity ledger, the other holds an item's last-year and last-month sales,
 * profit and production figures.
 */
namespace BranoRel.Application.Features.AddOns.Targets.Dtos;

public record LinkElectricityLedgerDto(
    Guid CompanyId,
    int  Year,
    int  Month,
    Guid? ElectricityLedgerId);

/// <summary>
/// Both the stock item and the item group identifiers are nullable, so either, both or neither may
/// be set.
/// </summary>
public record HistoricalItemDataDto(
    string  ItemCategoryName,
    Guid?   StockItemId,
    Guid?   StockItemGroupId,
    decimal LastYearSalesQty,
    decimal LastYearAvgRate,
    decimal LastYearSalesValue,
    decimal LastYearGpPercent,
    decimal LastYearGpAmount,
    decimal LastMonthSalesQty,
    decimal LastMonthAvgRate,
    decimal LastMonthSalesValue,
    decimal LastMonthGpPercent,
    decimal LastMonthGpAmount,
    decimal LastYearProductionQty,
    decimal LastMonthProductionQty);
