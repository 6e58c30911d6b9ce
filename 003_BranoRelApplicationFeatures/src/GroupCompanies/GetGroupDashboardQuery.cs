using BranoRel.Shared.Constants;
using MediatR;
namespace BranoRel.Application.Features.GroupCompanies;
public class GetGroupDashboardQuery : IRequest<GroupDashboardDto>
{
    public required int OrganizationNo { get; init; }
    /// <summary>
    /// Number of months to show; defaults to six.
    /// </summary>
    public int Months { get; init; } = 6;
    public int Year { get; init; } = DateTime.Today.Year;
    public int Month { get; init; } = DateTime.Today.Month;
    /// <summary>
    /// Derived from the current month: May gives ((5 - 1) / 3) + 1 = 2, December gives 4.
    /// </summary>
    public int Quarter { get; init; } = ((DateTime.Today.Month - 1) / 3) + 1;
}
/// <summary>
/// Sales, Purchase and GrossProfit are series for one period, and each Total field summarises its
/// series.
/// </summary>
public record GroupDashboardPeriodDto(string Key, string Label,
    IReadOnlyList<decimal> Sales, IReadOnlyList<decimal> Purchase, IReadOnlyList<decimal> GrossProfit,
    decimal TotalSales, decimal TotalPurchase, decimal TotalGrossProfit, decimal GrossProfitPercent);
public record GroupDashboardPositionDto(string Key, string Label, IReadOnlyList<decimal> Amounts, decimal Total);
