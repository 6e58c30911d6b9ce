namespace BranoRel.Application.Features.Inventory.Dtos;

/// <summary>One stock transaction line for the Stock Item Query report.</summary>
public record StockTransactionLineDto(
    DateOnly VoucherDate,
    string VoucherNumber,
    string PartyName,
    decimal Quantity,
    decimal Rate,
    decimal Amount,
    Guid? PartyLedgerId = null);

/// <summary>Stock Item Query data: current stock, rates, recent purchases and sales, optional party history and period movement.</summary>
public record StockItemQueryDto(
    Guid StockItemId,
    string StockItemName,
    string UnitSymbol,
    decimal CurrentStockQty,
    decimal CurrentStockValue,
    decimal AverageCost,
    decimal SalesRate,
    decimal PurchaseRate,
    IReadOnlyList<StockTransactionLineDto> RecentPurchases,
    IReadOnlyList<StockTransactionLineDto> RecentSales,
    IReadOnlyList<StockTransactionLineDto>? PartyHistory = null,
    StockItemPeriodMovementDto? Period = null,
    decimal CostRate = 0m,
    string? CostRateBasis = null,
    bool IsManufactured = false,
    decimal? MaterialCostRate = null);

/// <summary>The period opening / inward / outward / closing / gross-profit block of the Stock Item Query screen.</summary>
public record StockItemPeriodMovementDto(
    decimal OpeningQty,
    decimal OpeningValue,
    decimal InwardQty,
    decimal InwardValue,
    decimal OutwardQty,
    decimal OutwardValue,
    decimal ClosingQty,
    decimal ClosingValue,
    decimal GrossProfit,
    decimal GrossProfitPercent);
