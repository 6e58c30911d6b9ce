using MediatR;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// The "Branch performance" view of the Owner Dashboard: one row per
/// dashboard branch over ANY from/to window, each branch benchmarked against
/// the prior window, with Position (stock/receivables/payables) and
/// turnover days.
///
/// Deliberately a thin projection over <see cref="GetOwnerDashboardQuery"/>:
/// that query already computes the per-branch and total financials for the
/// chosen period ("custom") and the period before it ("customPrev"), plus the
/// company and per-branch Position. Sharing the dashboard's handler keeps this
/// view's figures consistent with the overview for the same period.
///
/// A reversed range is swapped rather than rejected.
///
/// The dashboard query is read-only, so this view is too.
/// </summary>
public sealed class GetBranchPerformanceQueryHandler : IRequestHandler<GetBranchPerformanceQuery, BranchPerformanceDto>
{
    private readonly ISender _sender;

    public GetBranchPerformanceQueryHandler(ISender sender) => _sender = sender;

    public async Task<BranchPerformanceDto> Handle(GetBranchPerformanceQuery request, CancellationToken ct)
    {
        DateOnly fromDate, toDate;
        // Only the bounds are normalised; the dashboard query always receives from <= to, so the
        // inclusive day count below is at least 1.
        if (request.FromDate <= request.ToDate) { fromDate = request.FromDate; toDate = request.ToDate; }
        else { fromDate = request.ToDate; toDate = request.FromDate; }   // swapped, not rejected

        // INCLUSIVE day count -- the turnover-days figures are expressed in
        // days of this period.
        var days = toDate.DayNumber - fromDate.DayNumber + 1;

        // The prior window comes from the dashboard's OWN custom /
        // customPrev pair, NOT re-derived here from days.
        var d = await _sender.Send(
            new GetOwnerDashboardQuery(request.CompanyId, toDate, request.BranchIds, fromDate), ct);

        // First throws when the dashboard returns no "custom" or "customPrev" period, so this view
        // depends on both keys being present.
        var cur = d.Periods.First(p => p.Key == "custom");
        var prev = d.Periods.First(p => p.Key == "customPrev");

        // Join dashboard branches to their current-period figures (skip
        // branches without figures), preserving the dashboard's branch order.
        var rows = d.Branches
            .Select(b =>
            {
                // Null prev-branch -> compare against a ZERO baseline; the
                // sales delta percent is then null.
                var f = cur.Branches.FirstOrDefault(x => x.BranchId == b.BranchId);
                // A dashboard branch with no current-period figures is dropped from the rows
                // rather than shown as zeros.
                if (f is null) return null;
                var pf = prev.Branches.FirstOrDefault(x => x.BranchId == b.BranchId);
                var pos = d.PositionByBranch.FirstOrDefault(p => p.BranchId == b.BranchId);
                return Build(b.BranchId, b.BranchName, f, pf, pos);
            })
            .Where(r => r is not null)
            .Cast<BranchPerformanceRowDto>()
            .ToList();

        // The "All branches" summary row: the dashboard's period totals and
        // company-level Position, through the same Build path as the branch rows.
        var summary = Build(null, "All branches", cur.Total, prev.Total, d.Position);

        return new BranchPerformanceDto(fromDate, toDate, days, prev.FromDate, prev.ToDate,
            summary, rows);

        // Each share of total divides by the dashboard's period total, so on the summary row both
        // shares come out at 100 when the totals are non-zero.
        BranchPerformanceRowDto Build(System.Guid? id, string name, OwnerFiguresDto f, OwnerFiguresDto? pf, OwnerPositionDto? pos)
        {
            // Net indirect expenses: incomes offset expenses, so 500 expenses and 120 incomes
            // report 380.
            var expenses = f.IndirectExpenses - f.IndirectIncomes;
            var stockTurnover = TurnoverDays(pos?.StockValue ?? 0m, f.Cogs);
            var receivablesDays = TurnoverDays(pos?.Receivables ?? 0m, f.SalesInclTax);
            var payablesDays = TurnoverDays(pos?.Payables ?? 0m, f.PurchaseInclTax);
            // Cash-conversion days need both receivable and stock days; missing payable days count
            // as 0, e.g. 30 + 45 - 20 = 55.
            decimal? cccDays = (receivablesDays.HasValue && stockTurnover.HasValue)
                ? receivablesDays.Value + stockTurnover.Value - (payablesDays ?? 0m)
                : (decimal?)null;

            var prevSalesExTax = pf?.SalesExTax ?? 0m;
            // The sales delta is null when prior sales are zero or negative, so a new branch shows
            // no percentage instead of dividing by zero.
            return new BranchPerformanceRowDto(id, name,
                f.SalesExTax, prevSalesExTax,
                prevSalesExTax > 0 ? Math.Round((f.SalesExTax - prevSalesExTax) / prevSalesExTax * 100m, 2, MidpointRounding.AwayFromZero) : null,
                f.Cogs, f.GrossProfit, f.GrossProfitPercent,
                DecisionScope.R(expenses), f.NetProfit,
                f.SalesExTax != 0 ? Math.Round(f.NetProfit / f.SalesExTax * 100m, 2, MidpointRounding.AwayFromZero) : 0m,
                cur.Total.SalesExTax != 0 ? Math.Round(f.SalesExTax / cur.Total.SalesExTax * 100m, 2, MidpointRounding.AwayFromZero) : 0m,
                cur.Total.GrossProfit != 0 ? Math.Round(f.GrossProfit / cur.Total.GrossProfit * 100m, 2, MidpointRounding.AwayFromZero) : 0m,
                f.Bills, f.AverageBill,
                pos?.StockValue ?? 0m, pos?.Receivables ?? 0m, pos?.Payables ?? 0m,
                stockTurnover,
                receivablesDays,
                payablesDays,
                cccDays.HasValue ? Math.Round(cccDays.Value, 1, MidpointRounding.AwayFromZero) : (decimal?)null);
        }

        // A balance over the period's flow, expressed in days of the period;
        // null when there was no flow.
        decimal? TurnoverDays(decimal num, decimal den) =>
            den > 0 ? Math.Round(num / den * days, 1, MidpointRounding.AwayFromZero) : null;
    }
}
