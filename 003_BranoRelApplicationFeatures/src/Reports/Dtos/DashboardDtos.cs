/*
 * Immutable records that carry dashboard data: KPI totals and counts, summary rows for recent
 * vouchers, and monthly sales and purchase points.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// The last two parameters default to zero, so creating the record with only the first twelve
/// arguments leaves both bank figures at 0.
/// </summary>
public record DashboardKpisDto(
    decimal CashBalance,
    decimal BankBalance,
    decimal TotalReceivables,
    decimal TotalPayables,
    decimal ThisMonthSales,
    decimal ThisFinYearSales,
    decimal TodaySales,
    decimal ClosingStockValue,
    decimal NetWorkingCapital,
    int TotalCustomersCount,
    int TotalSuppliersCount,
    int TotalStockItemsCount,
    decimal BankOdLimit = 0,
    decimal BankAvailableBalance = 0
);

public record RecentVoucherSummaryDto(
    Guid VoucherId,
    string VoucherNumber,
    DateOnly VoucherDate,
    string VoucherTypeName,
    VoucherCategory Category,
    string PartyName,
    decimal Amount
);

/// <summary>
/// Each point holds the text label together with the numeric Year and Month.
/// </summary>
public record MonthlyTrendPointDto(
    string MonthLabel,
    int Year,
    int Month,
    decimal SalesAmount,
    decimal PurchaseAmount
);
