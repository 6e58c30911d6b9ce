using BranoRel.Application.Common;
using BranoRel.Application.Features.AddOns.Targets.Dtos;
using BranoRel.Application.Features.AddOns.Targets.Queries;
using MediatR;

namespace BranoRel.Application.Features.GroupCompanies;

// ─────────────────────────────────────────────────────────────────────────────
// GROUP TARGETS — cross‑company.
//
// Runs GetTargetPerformanceDashboardQuery per member via MediatR.Send on the
// individual handler. The QUERIES are group‑oblivious; this only aggregates.
//
// Per‑member params: the resolved as-on date threads through; start/end dates
// are NOT forwarded — they're derived inside the dashboard handler.
// ─────────────────────────────────────────────────────────────────────────────

public class GetGroupTargetsQueryHandler(IGroupReportRunner runner, IMediator mediator)
    : IRequestHandler<GetGroupTargetsQuery, GroupTargetsDto>
{
    private readonly IGroupReportRunner _runner = runner;
    private readonly IMediator _mediator = mediator;

    public async Task<GroupTargetsDto> Handle(GetGroupTargetsQuery request, CancellationToken ct)
    {
        var group = await _runner.LoadAsync(request.GroupId, ct);

        // The same as-on date goes to every member so all rows describe one day. When it is
        // absent, today's business date is used.
        var asOn = request.AsOnDate ?? BusinessClock.Today;
        // The header period always starts on the first of the as-on month and ends on the as-on
        // date.
        var monthStart = new DateOnly(asOn.Year, asOn.Month, 1);

        // No StartDate/EndDate: the dashboard derives its own period.
        var results = await _runner.RunAsync(group,
            id => _mediator.Send(new GetTargetPerformanceDashboardQuery(id, asOn, null, null, null, null), ct), ct);

        // Rows keep the runner's result order, one per member, failed or not.
        var companies = new List<GroupTargetCompanyDto>(results.Count);
        foreach (var r in results)
        {
            // A failed member keeps its name and error in the list but has Included and HasTarget
            // false, so it never reaches the totals.
            if (!r.Ok)
            {
                // Failures are listed all‑zero and NOT included.
                companies.Add(new GroupTargetCompanyDto(
                    r.Member.CompanyId, r.Member.Name, false, r.Error, false,
                    0m, 0m, 0m,          // qty
                    0m, 0m, 0m, 0m, 0m,  // value
                    0m, 0m, 0m, 0m, 0m)); // gp/np
                continue;
            }

            // Data is not null here because Ok checks it, so the null-forgiving operator only
            // silences the compiler.
            var s = r.Data!.Summary;
            var gp = r.Data.GpNpAnalysis;
            // "No target set" only when BOTH are zero — qty-only targets are
            // valid (ValueTarget = 0).
            var hasTarget = s.MonthlyTargetQty > 0m || s.MonthlyTargetValue > 0m;
            companies.Add(new GroupTargetCompanyDto(
                r.Member.CompanyId, r.Member.Name, true, hasTarget ? null : "No target set for this month", hasTarget,
                s.MonthlyTargetQty, s.AchievedQtyTillDate, s.QtyPerformanceRatioPercent,
                s.MonthlyTargetValue, s.TargetValueTillDate, s.AchievedValueTillDate,
                s.ExpectedMonthEndValue, s.ValuePerformanceRatioPercent,
                gp.TargetGrossProfit, gp.ActualGrossProfitTillDate, gp.ExpectedNetProfit,
                gp.ActualNetProfitTillDate, gp.ProjectedMonthEndNetProfit));
        }

        // Totals = Σ included WITH a target — an included member with no target
        // set contributes all zeros (it has no numbers), so including it would
        // be a no-op anyway; the filter only protects the perf%.
        var totals = companies.Where(c => c.Included && c.HasTarget).ToList();
        // Only the till-date value figures feed the group percentage. Quantity is never totalled
        // because members' quantities are summed nowhere.
        var totalVal = totals.Sum(c => c.TargetValueTillDate);
        var totalAch = totals.Sum(c => c.AchievedValueTillDate);
        // Group value performance is pooled, not averaged across members: 900 achieved against
        // 1,000 targeted till date gives 90.00. A zero pooled target returns 0 rather than
        // dividing by zero.
        var totalPerf = totalVal > 0m
            ? Math.Round(totalAch / totalVal * 100m, 2, MidpointRounding.AwayFromZero)
            : 0m;

        // IncludedCompanies counts only members with a target, not every member that succeeded.
        return new GroupTargetsDto(
            GroupReportMath.Header(group, results, monthStart, asOn),
            companies,
            totals.Count,
            totals.Sum(c => c.MonthlyTargetValue),
            totalVal,
            totalAch,
            totals.Sum(c => c.ExpectedMonthEndValue),
            totalPerf,
            totals.Sum(c => c.TargetGrossProfit),
            totals.Sum(c => c.ActualGrossProfitTillDate),
            totals.Sum(c => c.ExpectedNetProfit),
            totals.Sum(c => c.ActualNetProfitTillDate),
            totals.Sum(c => c.ProjectedMonthEndNetProfit));
    }
}
