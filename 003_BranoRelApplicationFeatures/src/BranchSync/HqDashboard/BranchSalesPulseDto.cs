
namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// One row of the branch sales pulse (today / yesterday / WTD / MTD / FYTD). One row per branch, plus the Total row.
/// </summary>
public sealed record BranchSalesPulseRowDto(
    Guid BranchId,
    string BranchCode,
    string BranchName,
    bool IsHeadquarters,
    /// <summary>When this branch's sales data was last refreshed
    /// (Delta-signal derived, <see cref="BranchSyncState.DeltaUpdatedAtUtc"/>).
    /// Null when the branch has never delivered a delta — the dashboard renders
    /// "never" rather than a false "up to date".
    /// Null for the headquarters "Total" row (HQ data is live, never stale).</summary>
    DateTimeOffset? DataAsOfUtc,
    decimal Today,
    decimal Yesterday,
    decimal ThisWeek,
    decimal PreviousWeek,
    decimal ThisMonth,
    decimal PreviousMonth,
    decimal ThisFinancialYear,
    decimal PreviousFinancialYear,
    /// <summary>
    /// Calendar year to this point (1 Jan onwards), current calendar year.
    /// </summary>
    decimal ThisCalendarYear = 0m,
    /// <summary>
    /// Previous calendar year, full 365 or 366 days (no partial prior calendar year).
    /// </summary>
    decimal PreviousCalendarYear = 0m,
    /// <summary>
    /// Bills (sales vouchers) this month — from HQ central bills, live indicator. 0 for branch rows.
    /// </summary>
    int BillsThisMonth = 0,
    /// <summary>
    /// Voucher returns this month — from HQ central bills, live indicator. 0 for branch rows.
    /// </summary>
    decimal ReturnsThisMonth = 0m,
    /// <summary>
    /// Same number of days as this week's week-to-date (Monday through AsOfDate) for the previous week.
    /// </summary>
    decimal PreviousWeekToDate = 0m,
    /// <summary>
    /// Same number of days as this month's month-to-date for the previous month.
    /// </summary>
    decimal PreviousMonthToDate = 0m,
    /// <summary>
    /// Same number of days as this financial year's year-to-date for the previous financial year.
    /// </summary>
    decimal PreviousFinancialYearToDate = 0m);

/// <summary>
/// Per-branch day totals for the last 30 days (the pulse trend). One entry per (branch, date) that had net sales;
/// the client lines up the last 30 dates itself, so a quiet branch just shows a zero day.
/// </summary>
public sealed record BranchSalesTrendPointDto(DateOnly Date, Guid BranchId, decimal Net);

/// <summary>
/// The whole pulse: the as-of date, the period boundaries, the per-branch rows and the Total row.
/// </summary>
public sealed record BranchSalesPulseDto(
    DateOnly AsOfDate,
    DateOnly WeekStart,
    DateOnly MonthStart,
    DateOnly FinancialYearStart,
    IReadOnlyList<BranchSalesPulseRowDto> Branches,
    BranchSalesPulseRowDto Total,
    /// <summary>
    /// Last 30 days of net sales per branch (headquarters included, one entry per branch+date that has sales).
    /// </summary>
    IReadOnlyList<BranchSalesTrendPointDto>? Trend = null);
