namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The margin report gave an answer, and this explains it: every sale behind the rows,
/// then the totals under each method, so switching between them shows where the difference comes from.
/// </summary>
public sealed record MarginExplainInfo(
    Guid StockItemId,
    string ItemName,
    string UnitSymbol,
    DateOnly FromDate,
    DateOnly ToDate,
    MarginCostingInfo Costing,
    decimal MasterPurchaseRate,
    decimal MasterSalesRate,
    bool IsManufactured,
    decimal QuantitySold,
    decimal SalesValue,
    decimal Cost,
    decimal GrossProfit,
    decimal GrossProfitPercent,
    decimal MasterRateMargin,
    decimal MasterRateMarginPercent,
    List<MarginExplainSaleInfo> Sales,
    List<MarginMethodTotalInfo> Methods);
