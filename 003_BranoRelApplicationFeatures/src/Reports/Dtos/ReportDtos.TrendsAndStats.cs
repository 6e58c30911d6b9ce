/*
 * Immutable report results for monthly sales and purchase trends, top receivables at a date,
 * voucher counts per type and master record counts, held as positional records with value
 * equality.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

public record MonthwiseBusinessTrendDto(
    Guid CompanyId, string CompanyName, DateOnly FromDate, DateOnly ToDate, int Months,
    IReadOnlyList<MonthwiseTrendPointDto> Points, decimal TotalSales, decimal TotalPurchases, decimal TotalNet)
{
    /// <summary>
    /// Alias returning the same list instance as Points.
    /// </summary>
    public IReadOnlyList<MonthwiseTrendPointDto> TrendPoints => Points;
    /// <summary>
    /// Alias reading TotalNet as stored; nothing is computed here.
    /// </summary>
    public decimal NetDifference => TotalNet;
}

public record TopReceivablesReportDto(
    Guid CompanyId, string CompanyName, DateOnly AsOfDate,
    IReadOnlyList<TopCustomerDto> Receivables, decimal TotalReceivables);

public record VoucherTypeStatDto(
    Guid VoucherTypeId, string VoucherTypeName, BranoRel.Domain.Enums.VoucherCategory Category, int Count);

public record MasterStatsDto(
    int AccountGroupsCount, int LedgersCount, int StockGroupsCount, int StockItemsCount,
    int GodownsCount, int VoucherTypesCount, int UnitsCount, int BomsCount);
