/*
 * Builds a group-wide ratio report. It sends each member's ratio analysis query, all for one
 * shared period, through the runner, then sums the members' raw balances and recomputes each ratio
 * from those sums. Members whose result is not Ok are left out of the sums, and their slot in each
 * row is left null. Each row carries one value per member, in the order of the runner's results,
 * plus one combined value. Stock turnover is the exception: it is a closing-stock-weighted blend
 * of the members' own ratios.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using MediatR;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Reuses each member company's ratio analysis and combines the raw balances. Every ratio is
/// recomputed from the summed balances, never averaged.
/// </summary>
public class GetGroupRatiosQueryHandler : IRequestHandler<GetGroupRatiosQuery, GroupRatiosDto>
{
    private readonly IGroupReportRunner _runner;
    private readonly IMediator _mediator;

    public GetGroupRatiosQueryHandler(IGroupReportRunner runner, IMediator mediator)
    {
        _runner = runner;
        _mediator = mediator;
    }

    /// <summary>
    /// Returns null instead of throwing on a zero denominator, so a group with no sales or no
    /// liabilities gets an empty cell. For example, Divide(50, 0) is null and Divide(50, 200) is
    /// 0.25.
    /// </summary>
    public static decimal? Divide(decimal numerator, decimal denominator) =>
        denominator == 0 ? null : numerator / denominator;

    public async Task<GroupRatiosDto> Handle(GetGroupRatiosQuery request, CancellationToken ct)
    {
        var group = await _runner.LoadAsync(request.GroupId, ct);

        // The resolved pair feeds both every member query and the day count below, so all figures
        // share one window.
        var (fromDate, asOn) = GroupReportMath.Period(request.FromDate, request.AsOnDate);

        var results = await _runner.RunAsync(group,
            id => _mediator.Send(new GetRatioAnalysisQuery(id, fromDate, asOn), ct), ct);

        var n = results.Count;
        // These are the indexes of members whose query succeeded. Every sum and every per-member
        // slot below reads only these, so one failed company cannot break the report.
        var ok = Enumerable.Range(0, n).Where(i => results[i].Ok).ToList();

        // When no member is Ok this returns 0, which makes each ratio built from these sums divide
        // by zero and come out null.
        decimal Sum(Func<RatioAnalysisDto, decimal> pick) => ok.Sum(i => pick(results[i].Data));

        // This is a plain amount row. A failed member's slot stays null, and the combined value is
        // the sum over Ok members.
        GroupRatioRowDto Row(string key, string label, Func<RatioAnalysisDto, decimal> pick)
        {
            var amounts = new decimal?[n];
            foreach (var i in ok) amounts[i] = pick(results[i].Data);
            return new(key, label, "amount", amounts, Sum(pick));
        }

        // a ratio recomputed from the summed balances, or null where no member reported.
        GroupRatioRowDto Combined(string key, string label, string kind,
            Func<RatioAnalysisDto, decimal?> pick, decimal? combined)
        {
            var amounts = new decimal?[n];
            foreach (var i in ok) amounts[i] = pick(results[i].Data);
            // The combined value is forced to null when no member succeeded, whatever was computed
            // from the all-zero sums.
            return new(key, label, kind, amounts, ok.Count == 0 ? null : combined);
        }

        // This is an inclusive day count, so dates ten days apart give 11. It is clamped to 1 if
        // the as-on date comes before the from date, which keeps the receivable-days figure from
        // going zero or negative.
        var businessDays = Math.Max(1, asOn.DayNumber - fromDate.DayNumber + 1);
        var currentAssets = Sum(r => r.CurrentAssets);
        var currentLiabilities = Sum(r => r.CurrentLiabilities);
        var workingCapital = Sum(r => r.WorkingCapital);
        var closingStock = Sum(r => r.ClosingStock);
        var sales = Sum(r => r.Sales);
        var grossProfit = Sum(r => r.GrossProfit);
        var netProfit = Sum(r => r.NetProfit);
        // Debt/Equity and Return on Investment both use capital account plus net profit as their
        // equity base.
        var capitalAccount = Sum(r => r.CapitalAccount);
        var loans = Sum(r => r.Loans);
        // Receivable days uses the absolute value of this sum, so the debtors' sign is ignored.
        // For example, debtors of 50,000 over a 30-day window with sales of 300,000 give 5 days.
        var debtors = Sum(r => r.SundryDebtorsBalance);

        // Each member's ratio is weighted by its closing stock. Ratios 4 and 2 on stock of 100 and
        // 300 give (400 + 600) / 400 = 2.5. If any Ok member has no ratio, the group value is
        // null.
        decimal? groupStockTurnover = ok.Any(i => results[i].Data.StockTurnoverRatio is null)
            ? null
            : Divide(ok.Sum(i => results[i].Data.StockTurnoverRatio!.Value * results[i].Data.ClosingStock), closingStock);

        // The list order is the order in which the rows are returned.
        var rows = new List<GroupRatioRowDto>
        {
            // ---- amounts (summed across the ok members) ----
            Row("currentAssets", "Current Assets", r => r.CurrentAssets),
            Row("currentLiabilities", "Current Liabilities", r => r.CurrentLiabilities),
            Row("workingCapital", "Working Capital", r => r.WorkingCapital),

            // ---- combined from the summed balances ----
            Combined("currentRatio", "Current Ratio", "ratio",
                r => r.CurrentRatio, Divide(currentAssets, currentLiabilities)),

            Combined("quickRatio", "Quick Ratio", "ratio",
                r => r.QuickRatio, Divide(currentAssets - closingStock, currentLiabilities)),

            Row("cashInHand", "Cash in Hand", r => r.CashInHand),
            Row("bankAccounts", "Bank Accounts", r => r.BankAccounts),
            Row("sundryDebtors", "Sundry Debtors", r => r.SundryDebtorsBalance),
            Row("sundryCreditors", "Sundry Creditors", r => r.SundryCreditorsBalance),
            Row("closingStock", "Closing Stock", r => r.ClosingStock),

            Row("capitalAccount", "Capital Account", r => r.CapitalAccount),
            Row("loans", "Loans (Liability)", r => r.Loans),

            Combined("debtEquity", "Debt / Equity", "ratio",
                r => r.DebtEquityRatio, Divide(loans, capitalAccount + netProfit)),

            // ---- combined from P&L balances ----
            Row("sales", "Sales", r => r.Sales),
            Row("grossProfit", "Gross Profit", r => r.GrossProfit),
            Row("netProfit", "Net Profit", r => r.NetProfit),

            Combined("grossProfitPercent", "Gross Profit %", "percent",
                r => r.GrossProfitPercent, Divide(grossProfit * 100m, sales)),

            Combined("netProfitPercent", "Net Profit %", "percent",
                r => r.NetProfitPercent, Divide(netProfit * 100m, sales)),

            Combined("operatingCostPercent", "Operating Cost %", "percent",
                r => r.OperatingCostPercent, Divide((sales - netProfit) * 100m, sales)),

            Combined("workingCapitalTurnover", "Working Capital Turnover", "ratio",
                r => r.WorkingCapitalTurnoverRatio, Divide(sales, workingCapital)),

            Combined("inventoryTurnover", "Inventory Turnover", "ratio",
                r => r.InventoryTurnoverRatio, Divide(sales, closingStock)),

            Combined("stockTurnover", "Stock Turnover", "ratio",
                r => r.StockTurnoverRatio, groupStockTurnover),

            Combined("receivableDays", "Receivable Turnover (days)", "days",
                r => r.ReceivableTurnoverInDays, Divide(Math.Abs(debtors) * businessDays, sales)),

            Combined("returnOnInvestment", "Return on Investment %", "percent",
                r => r.ReturnOnInvestmentPercent, Divide(netProfit * 100m, capitalAccount + netProfit)),

            Combined("returnOnWorkingCapital", "Return on Working Capital %", "percent",
                r => r.ReturnOnWorkingCapitalPercent, Divide(netProfit * 100m, workingCapital)),
        };

        // The resolved period goes into the header and is also returned as its own fields.
        return new GroupRatiosDto(GroupReportMath.Header(group, results, fromDate, asOn), fromDate, asOn, rows);
    }
}
