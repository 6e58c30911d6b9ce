/*
 * Immutable positional records carry report results. List-bearing records wrap line records:
 * BalanceDifferenceReportDto holds ManualEntryLineDto items plus a separate totalCount, and
 * PersonnelSalesReportDto holds PersonnelSalesLineDto items.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

public record NegativeStockItemDto(string governmentCode, string itemName, int currentQty, int minStockQty);
public record ManualEntryReportDto(int totalManualKids, decimal totalManualAmount, decimal havaleTutari, decimal kartliSatisTutari, decimal nakitTutari);
public record BalanceDifferenceReportDto(List<ManualEntryLineDto> items, int totalCount);
/// <summary>
/// kayitTarihi, girisTipi and odemeTipi are nullable strings, so consumers must handle missing
/// values.
/// </summary>
public record ManualEntryLineDto(string fisKodu, string? kayitTarihi, decimal toplamTutar, string? girisTipi, string? odemeTipi);
public record CashierTimeReportDto(List<CashierPerformanceDto> cashierPerformanceList);
public record CashierPerformanceDto(string cashierName, int refundCount, decimal avgDurationSeconds);
public record PersonnelSalesReportDto(List<PersonnelSalesLineDto> items);
public record PersonnelSalesLineDto(string cashierName, decimal toplamTutar, int islemAdedi);
