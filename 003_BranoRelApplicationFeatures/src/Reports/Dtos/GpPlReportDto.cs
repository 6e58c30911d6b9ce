
/*
 * Immutable records carrying report data: a detailed dashboard summary that bundles an executive
 * summary, KPIs, ranked lists and a monthly trend, and a GpPl report built from period columns,
 * rows and a cross-verification block.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

public record DetailedDashboardSummaryDto(
    string CompanyName,
    DateTime DataAsOn,
    DateOnly EffectiveDate,
    ExecutiveDashboardSummaryDto ExecutiveSummary,
    DashboardKpisDto Kpis,
    IReadOnlyList<TopCustomerDto> TopCustomersMonth,
    IReadOnlyList<TopCustomerDto> TopCustomersFinYear,
    IReadOnlyList<TopMovingStockItemDto> TopMovingProducts,
    IReadOnlyList<TopCustomerDto> TopReceivables,
    IReadOnlyList<TopCustomerDto> TopPayables,
    IReadOnlyList<TopCustomerDto> TopSuppliersMonth,
    IReadOnlyList<RecentVoucherSummaryDto> RecentVouchers,
    IReadOnlyList<MonthlyTrendPointDto> MonthlySalesVsPurchaseTrend
);

/// <summary>
/// Callers that omit the last three arguments get UseStockLedger true, the matching stock-basis
/// description and a null ScopedItemGroupName.
/// </summary>
public record GpPlReportDto(
    string FinancialYear,
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<GpPlPeriodColumnDto> Periods,
    IReadOnlyList<GpPlRowDto> Rows,
    GpPlCrossVerificationDto CrossVerification,
    bool UseStockLedger = true,
    string StockBasisDescription = "Stock-in-Hand ledger",
    string ScopedItemGroupName = null);

/// <summary>
/// Each column carries its own date range alongside an index, key and label.
/// </summary>
public record GpPlPeriodColumnDto(
    int PeriodIndex,
    string Key,
    string Label,
    DateOnly FromDate,
    DateOnly ToDate);
