namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Linha da coluna principal do relatório de performance de vendedor de
/// balcão.
/// </summary>
public record CounterSalesmanPerformanceDto(
    string SalesmanName,
    decimal SalesAmount,
    int InvoiceCount,
    decimal AvgTicketSize,        // SalesAmount / InvoiceCount
    decimal TotalQuantity,
    Guid? SalesmanId = null);

/// <summary>
/// Counter-sales report envelope. TotalSalesAmount and TotalInvoices are stored values and are not
/// derived from Items here; AvgTicketSize on each line follows SalesAmount / InvoiceCount, for
/// example 1500.00 over 3 invoices gives 500.00, so lines with zero invoices need their average set
/// by the producer.
/// </summary>
public record CounterSalesmanPerformanceReportDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<CounterSalesmanPerformanceDto> Items,
    decimal TotalSalesAmount,
    int TotalInvoices);

/// <summary>
/// Linha da coluna principal do relatório "Compras por Fornecedor",
/// agrupando as compras por fornecedor.
/// </summary>
/// <param name="LedgerId">Fornecedor — identidade natural do grupo.</param>
/// <param name="SupplierName">Nome do fornecedor exibido na coluna principal.</param>
/// <param name="AccountGroupName">Grupo de contas do fornecedor.</param>
/// <param name="PurchaseValue">Valor agregado das compras do grupo.</param>
/// <param name="VoucherCount">Contagem de notas de compra do grupo.</param>
/// <param name="Rank">Posição do fornecedor na ordenação por <c>PurchaseValue</c>.</param>
public record TopSupplierListLineDto(
    Guid LedgerId,
    string SupplierName,
    string AccountGroupName,
    decimal PurchaseValue,
    int VoucherCount,
    int Rank);
