namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// The owner's daily check-in — will the company make its number by the last
/// day of the month, or is it falling behind? Profit is gross profit (sales
/// minus cost of sales).
/// BranchId == null means the whole company rolled up; otherwise this is that
/// one branch's own figures.
/// </summary>
public sealed record OwnerMonthEndDto(
    Guid? BranchId,
    int DaysElapsed,
    int DaysInMonth,
    decimal SalesToDate,
    decimal ExpectedSales,
    decimal GrossProfitToDate,
    /// <summary>The target to weigh against: last month's gross profit pro-rated to today.</summary>
    decimal ExpectedGrossProfit,
    decimal NetProfitToDate,
    /// <summary>Same basis as ExpectedGrossProfit — last month's net profit pro-rated to today.</summary>
    decimal ExpectedNetProfit,
    /// <summary>Last month's gross profit, surfaced directly.</summary>
    decimal LastMonthGrossProfit,
    /// <summary>Last month's net profit, surfaced directly.</summary>
    decimal LastMonthNetProfit);
