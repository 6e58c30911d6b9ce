using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Domain.Enums;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Full workings behind one item's margin: every sale row
/// with its cost and GP under the chosen method, the by-method totals and the item's
/// master rates.
/// </summary>
public record MarginExplainDto(
    Guid StockItemId,
    string ItemName,
    string UnitSymbol,
    DateOnly FromDate,
    DateOnly ToDate,
    MarginCostingDto Costing,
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
    IReadOnlyList<MarginExplainSaleDto> Sales,
    IReadOnlyList<MarginMethodTotalDto> Methods);
