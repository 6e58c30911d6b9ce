namespace BranoRel.Application.Features.LoadSheets;

/// <summary>
/// One route's rollup over a period: customers (all and active), open orders, sales bills,
/// outstanding receivable and load sheets. RouteId is null on the "(No route)" row.
/// </summary>
public record RouteSummaryRowDto(
    Guid? RouteId,
    string? RouteName,
    string? SalesmanName,
    int Customers,
    int ActiveCustomers,
    int Orders,
    decimal OrderValue,
    int Invoices,
    decimal SalesValue,
    decimal Receivable,
    int LoadSheets);
