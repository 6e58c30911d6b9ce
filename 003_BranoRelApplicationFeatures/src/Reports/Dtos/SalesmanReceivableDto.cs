namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Pending receivable aggregated per salesman.
/// <c>SalesmanId == null</c> captures pending bills that don't have a
/// salesman attached.
/// </summary>
public record SalesmanReceivableDto(
    Guid? SalesmanId,
    string SalesmanName,
    int BillCount,
    decimal PendingAmount);

/// <summary>
/// Report envelope for pending receivables as of AsOfDate. Items holds one row per salesman,
/// including the null-salesman row for unassigned bills; TotalReceivable is the report-wide pending
/// total.
/// </summary>
public record SalesmanReceivablesDto(
    DateOnly AsOfDate,
    IReadOnlyList<SalesmanReceivableDto> Items,
    decimal TotalReceivable);
