using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetExecutiveDashboardSummaryQuery(
    Guid CompanyId,
    DateOnly? AsOfDate = null,
    Guid? ItemGroupId = null) : IRequest<ExecutiveDashboardSummaryDto>, ICompanyScopedRequest;

public partial class GetExecutiveDashboardSummaryQueryHandler : IRequestHandler<GetExecutiveDashboardSummaryQuery, ExecutiveDashboardSummaryDto>
{
    private readonly IApplicationDbContext _db;

    public GetExecutiveDashboardSummaryQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// The year starts on the 1st of the company's FY start month, or April when that start falls
    /// on a later day; for a 2024-07-15 reference and an April start this gives 2024-04-01 to
    /// 2024-07-15.
    /// </summary>
    private static (DateOnly Start, DateOnly End) GetFinancialYearRange(DateOnly referenceDate, DateOnly companyFyStart, bool isPreviousYear)
    {
        // Backward compatible: use company FY start month and day
        int startMonth = (companyFyStart.Month != 4 && companyFyStart.Day == 1) ? companyFyStart.Month : 4;
        int startDay = 1; // Force 1st of month for consistency

        // A reference month before the start month belongs to the year that began the previous
        // calendar year.
        int startYear = referenceDate.Month >= startMonth ? referenceDate.Year : referenceDate.Year - 1;
        if (isPreviousYear) startYear--;

        var start = new DateOnly(startYear, startMonth, startDay);
        // The previous year runs a full twelve months, while the current year ends at the
        // reference date.
        var end = isPreviousYear ? start.AddYears(1).AddDays(-1) : referenceDate;

        return (start, end);
    }

    private static PeriodMetricsDto ToMetrics(PeriodAccumulator acc)
    {
        var gross = acc.Sales - acc.Cogs;
        // Margin is zero when sales are zero, so that no division by zero occurs; 1000 sales with
        // 750 COGS gives 25.00.
        var margin = acc.Sales != 0m ? Math.Round((gross / acc.Sales) * 100m, 2, MidpointRounding.AwayFromZero) : 0m;

        return new PeriodMetricsDto(
            Math.Round(acc.Sales, 2, MidpointRounding.AwayFromZero),
            Math.Round(acc.Purchase, 2, MidpointRounding.AwayFromZero),
            Math.Round(gross, 2, MidpointRounding.AwayFromZero),
            margin,
            Math.Round(acc.SalesUnits, 2, MidpointRounding.AwayFromZero),
            Math.Round(acc.PurchaseUnits, 2, MidpointRounding.AwayFromZero)
        );
    }

    /// <summary>
    /// Mutable running totals for one period, rounded only once in ToMetrics.
    /// </summary>
    private sealed class PeriodAccumulator
    {
        public decimal Sales;
        public decimal Purchase;
        public decimal SalesUnits;
        public decimal PurchaseUnits;
        public decimal Cogs;
    }
}
