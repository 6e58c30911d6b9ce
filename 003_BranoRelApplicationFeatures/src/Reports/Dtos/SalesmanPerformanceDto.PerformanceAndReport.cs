namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Coluna principal do relatório de performance de vendedores.
/// <para>
/// Uma linha por vendedor (<see cref="SalesmanId"/>) no período solicitado.
/// </para>
/// <para>
/// Traz opcionalmente os principais clientes (<see cref="CoreCustomers"/>)
/// e a tendência mensal (<see cref="MonthlyTrend"/>) do vendedor.
/// </para>
/// </summary>
public record SalesmanPerformanceDto(
    Guid SalesmanId,
    string SalesmanName,
    decimal SalesAmount,
    int InvoiceCount,
    int CustomerCount,
    IReadOnlyList<SalesmanCoreCustomerDto>? CoreCustomers = null,
    IReadOnlyList<SalesmanMonthlyTrendDto>? MonthlyTrend = null);

/// <summary>
/// Report envelope for the period FromDate to ToDate. TotalSalesAmount is carried alongside Items
/// rather than computed here, so nothing in this record keeps it equal to the sum of the
/// SalesAmount values in Items.
/// </summary>
public record SalesmanPerformanceReportDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<SalesmanPerformanceDto> Items,
    decimal TotalSalesAmount);
