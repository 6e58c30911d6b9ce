namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// Branch performance over one window: the window, the prior window it is benchmarked against,
/// the "All branches" summary row and one row per branch.
/// </summary>
public sealed record BranchPerformanceDto(
    DateOnly FromDate,
    DateOnly ToDate,
    int Days,
    DateOnly PrevFromDate,
    DateOnly PrevToDate,
    BranchPerformanceRowDto Summary,
    IReadOnlyList<BranchPerformanceRowDto> Rows);

/// <summary>
/// One branch (or the summary, with a null BranchId) against the prior window, with its
/// position and turnover days.
/// </summary>
public sealed record BranchPerformanceRowDto(
    Guid? BranchId,
    string BranchName,
    decimal SalesExTax,
    decimal PrevSalesExTax,
    decimal? SalesChangePercent,
    decimal Cogs,
    decimal GrossProfit,
    decimal GrossProfitPercent,
    decimal Expenses,
    decimal NetProfit,
    decimal NetProfitPercent,
    decimal SalesSharePercent,
    decimal GrossProfitSharePercent,
    int Bills,
    decimal AverageBill,
    decimal StockValue,
    decimal Receivables,
    decimal Payables,
    decimal? StockTurnoverDays,
    decimal? ReceivablesDays,
    decimal? PayablesDays,
    decimal? CashConversionDays);
