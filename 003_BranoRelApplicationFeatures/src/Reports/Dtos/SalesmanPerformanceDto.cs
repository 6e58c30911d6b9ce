namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// A customer sold to by a single salesman, with the sales amount and the
/// number of invoices for that customer.
/// </summary>
public record SalesmanCoreCustomerDto(
    Guid CustomerLedgerId,
    string CustomerName,
    decimal SalesAmount,
    int InvoiceCount);

/// <summary>
/// One row per month of a salesman's sales. <c>MonthYear</c> is the
/// display label; Year and Month are surfaced separately for sorting
/// without re-parsing the label.
/// </summary>
public record SalesmanMonthlyTrendDto(
    string MonthYear,
    int Year,
    int Month,
    decimal SalesAmount,
    int InvoiceCount);
