/*
 * Builds a group dashboard by sending two per-company queries for each member through the group
 * runner: an executive summary for sales, purchase and profit periods, and a ratio analysis for
 * financial positions. The two result lists are merged by index, so a member that fails either
 * query contributes zeros to both column sets. Eight period rows and six position rows are then
 * built, each with one value per member and a group total. The header is computed from the merged
 * results.
 */
using System.Linq;
using FluentValidation;
using MediatR;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// A group head's daily MIS dashboard (Tally "Multi Company → Dashboard"):
/// eight sale/purchase/profit periods shown as one column per member company,
/// plus the per-company-only financial positions (cash, bank, dues,
/// stock, working capital). Built by reusing the per-company dashboard query
/// for every member — no second implementation to drift.
/// </summary>
public record GetGroupDashboardQuery(Guid GroupId, DateOnly? AsOnDate)
    : IRequest<GroupDashboardDto>, IGroupReportRequest;

public class GetGroupDashboardQueryValidator : AbstractValidator<GetGroupDashboardQuery>
{
    public GetGroupDashboardQueryValidator()
    {
        // A Guid.Empty group id is rejected before the handler runs.
        RuleFor(x => x.GroupId).NotEmpty();
    }
}

public class GetGroupDashboardQueryHandler : IRequestHandler<GetGroupDashboardQuery, GroupDashboardDto>
{
    private readonly IGroupReportRunner _runner;
    private readonly IMediator _mediator;

    public GetGroupDashboardQueryHandler(IGroupReportRunner runner, IMediator mediator)
    {
        _runner = runner;
        _mediator = mediator;
    }

    public async Task<GroupDashboardDto> Handle(GetGroupDashboardQuery request, CancellationToken ct)
    {
        var group = await _runner.LoadAsync(request.GroupId, ct);
        // A missing as-on date falls back to BusinessClock.Today.
        var asOn = request.AsOnDate ?? BusinessClock.Today;

        // Per member: the executive dashboard summary (daily/weekly/monthly/
        // FY sales-purchase-profit) and the ratio analysis as on the date —
        // the financial position, which the header total never shows per
        // company.
        var summaries = await _runner.RunAsync(group,
            id => _mediator.Send(new GetExecutiveDashboardSummaryQuery(id, asOn), ct), ct);
        // Only the start date is used for the ratio query. The period's end is discarded because
        // the ratio query runs up to asOn.
        var (fromDate, _) = GroupReportMath.Period(null, asOn);
        var positions = await _runner.RunAsync(group,
            id => _mediator.Send(new GetRatioAnalysisQuery(id, fromDate, asOn), ct), ct);

        // Carry the ratio failure onto the merged result so one broken member
        // reads the same in both column sets.
        var merged = summaries.Select((s, i) => positions[i].Ok ? s : s with
        {
            Data = null,
            Error = s.Error ?? positions[i].Error
        }).ToList();

        // Each entry becomes one period row, in this order. Pick selects that period's metrics
        // from a member's summary.
        var definitions = new (string Key, string Caption, Func<ExecutiveDashboardSummaryDto, PeriodMetricsDto> Pick)[]
        {
            ("thisDay",    "Today",                d => d.ThisDay),
            ("prevDay",    "Yesterday",            d => d.PrevDay),
            ("thisWeek",   "This Week",            d => d.ThisWeek),
            ("prevWeek",   "Last Week",            d => d.PrevWeek),
            ("thisMonth",  "This Month",           d => d.ThisMonth),
            ("prevMonth",  "Last Month",           d => d.PrevMonth),
            ("thisFinYear", "This Financial Year",  d => d.ThisFinYear),
            ("prevFinYear", "Last Financial Year",  d => d.PrevFinYear)
        };
        // Columns are indexed by list position, so the code relies on both RunAsync calls
        // returning lists of the same length and member order.
        var n = merged.Count;
        var periods = new List<GroupDashboardPeriodDto>(definitions.Length);
        foreach (var (key, caption, pick) in definitions)
        {
            var sales = new decimal[n];
            var purchase = new decimal[n];
            var profit = new decimal[n];
            for (var i = 0; i < n; i++)
            {
                // A failed member keeps zero in every column, so totals and margin cover only the
                // members that succeeded.
                if (!merged[i].Ok) continue;
                var p = pick(merged[i].Data!);
                sales[i] = p.Sales;
                purchase[i] = p.Purchase;
                profit[i] = p.GrossProfit;
            }
            var totalSales = sales.Sum();
            var totalProfit = profit.Sum();
            // The last argument is the gross margin percentage, rounded to two places. For
            // example, totalSales 2000 and totalProfit 250 give 12.5. Zero total sales gives 0
            // instead of dividing by zero.
            periods.Add(new GroupDashboardPeriodDto(key, caption, sales, purchase, profit, totalSales,
                purchase.Sum(), totalProfit,
                totalSales != 0 ? Math.Round(totalProfit * 100m / totalSales, 2, MidpointRounding.AwayFromZero) : 0m));
        }

        var definitionsPositions = new (string Key, string Caption, Func<RatioAnalysisDto, decimal> Pick)[]
        {
            ("cashInHand",      "Cash in Hand",                   r => r.CashInHand),
            ("bankAccounts",    "Bank Accounts",                  r => r.BankAccounts),
            ("receivables",     "Receivables (Sundry Debtors)",   r => r.SundryDebtorsBalance),
            ("payables",        "Payables (Sundry Creditors)",    r => r.SundryCreditorsBalance),
            ("closingStock",    "Closing Stock",                  r => r.ClosingStock),
            ("workingCapital",  "Working Capital",                r => r.WorkingCapital)
        };
        var positionsList = definitionsPositions.Select(def =>
        {
            var values = new decimal[n];
            for (var i = 0; i < n; i++)
                if (merged[i].Ok) values[i] = def.Pick(positions[i].Data!);
            return new GroupDashboardPositionDto(def.Key, def.Caption, values, values.Sum());
        }).ToList();

        // The header also uses merged, so it reflects the same failures as the columns.
        return new GroupDashboardDto(
            GroupReportMath.Header(group, merged, null, asOn), asOn, periods, positionsList);
    }
}
