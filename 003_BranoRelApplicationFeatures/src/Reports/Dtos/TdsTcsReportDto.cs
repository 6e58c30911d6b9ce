/*
 * Immutable TDS/TCS report for one date range, holding company PAN/TAN, separate TDS and TCS
 * section summaries with totals, and transaction rows.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

public record TdsTcsReportDto(DateOnly FromDate, DateOnly ToDate, string CompanyPan, string CompanyTan, IReadOnlyList<TdsTcsSectionSummaryDto> TdsSections, decimal TotalTdsAmount, IReadOnlyList<TdsTcsSectionSummaryDto> TcsSections, decimal TotalTcsAmount, IReadOnlyList<TdsTcsTransactionDto> Transactions);
