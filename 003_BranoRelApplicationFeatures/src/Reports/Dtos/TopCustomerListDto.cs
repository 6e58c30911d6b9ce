/*
 * Immutable records for a ranked customer sales report over a date range, with a grand total.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Rank is just a stored value; nothing here derives it from SalesValue.
/// </summary>
public record TopCustomerListLineDto(
    Guid LedgerId,
    string CustomerName,
    string AccountGroupName,
    decimal SalesValue,
    int VoucherCount,
    int Rank);

public record TopCustomerListDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<TopCustomerListLineDto> Lines,
    decimal TotalSalesValue);
