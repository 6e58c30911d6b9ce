/*
 * Declares immutable records carrying group dashboard figures for periods and positions.
 */
using BranoRel.Shared.Constants;
using MediatR;
namespace BranoRel.Application.Features.GroupCompanies;
/// <summary>
/// Totals and percent are stored as passed; the record never derives them from the lists.
/// </summary>
public record GroupDashboardPeriodDto(string Key, string Label,
    IReadOnlyList<decimal> Sales, IReadOnlyList<decimal> Purchase, IReadOnlyList<decimal> GrossProfit,
    decimal TotalSales, decimal TotalPurchase, decimal TotalGrossProfit, decimal GrossProfitPercent);
public record GroupDashboardPositionDto(string Key, string Label, IReadOnlyList<decimal> Amounts, decimal Total);
