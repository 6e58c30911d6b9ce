namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// One ranked customer row for Top GP by Customer Ledger (spec 26 Report 7).
/// Rendered client-side as <c>&lt;img class="erp-rank-bar-img" src="/api/reports/rank-bar?pct={GrossProfitPercent}&amp;rank-scale=top-gp" /&gt;</c>
/// (spec 33 §4 rank-gradient bar, grading = gradient-position, red 0% → blue 100%).
/// </summary>
public record TopGpCustomerLineDto(
    Guid LedgerId,
    string CustomerName,
    string AccountGroupName,
    decimal SalesValue,
    decimal Cogs,
    decimal GrossProfit,
    decimal GrossProfitPercent,
    int Rank);

/// <summary>
/// Period header for the Top GP report. The totals cover all ranked customers in the lines, and
/// GrossProfitPercent is the overall period ratio rather than an average of the per-line
/// percentages.
/// </summary>
public record TopGpCustomersDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<TopGpCustomerLineDto> Lines,
    decimal TotalSalesValue,
    decimal TotalCogs,
    decimal TotalGrossProfit,
    decimal GrossProfitPercent);
