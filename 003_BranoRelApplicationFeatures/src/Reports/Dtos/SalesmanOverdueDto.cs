namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Overdue receivable per salesman. <c>MaxOverdueDays</c> is the
/// worst-case lag among the salesman's overdue bills.
/// </summary>
public record SalesmanOverdueDto(
    Guid? SalesmanId,
    string SalesmanName,
    int OverdueBillCount,
    decimal OverdueAmount,
    int MaxOverdueDays);

/// <summary>
/// Overdue report as of AsOfDate. Items holds one row per salesman with overdue bills, and
/// TotalOverdue is the combined overdue amount for the report.
/// </summary>
public record SalesmanOverdueReportDto(
    DateOnly AsOfDate,
    IReadOnlyList<SalesmanOverdueDto> Items,
    decimal TotalOverdue);
