/*
 * A record carries a period's statistics: per-voucher-type figures, a voucher count and master
 * statistics.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

public record StatisticsDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<VoucherTypeStatDto> VoucherTypeStats,
    int       TotalVouchers,
    MasterStatsDto MasterStats
);
