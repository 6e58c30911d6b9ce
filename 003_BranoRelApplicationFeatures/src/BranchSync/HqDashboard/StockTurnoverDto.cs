namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// HQ Sayfası 3 — Stok devir hızı görünümü.
/// </summary>
/// <param name="FromDate">Dönem başlangıcı.</param>
/// <param name="ToDate">Dönem sonu.</param>
/// <param name="Days">Dönemin gün sayısı.</param>
/// <param name="BranchId">Seçilen şube; yoksa tüm şubeler.</param>
/// <param name="FastDays">"Hızlı" eşiği (gün).</param>
/// <param name="SlowDays">"Yavaş" eşiği (gün).</param>
/// <param name="ClosingValue">Dönem sonu stok değeri.</param>
/// <param name="AverageValue">Dönem ortalama stok değeri.</param>
/// <param name="Cogs">Dönemdeki satışların maliyeti (COGS).</param>
/// <param name="Turnover">Dönem envanter devir oranı.</param>
/// <param name="AnnualTurnover">Yıllığa çevrilmiş devir oranı.</param>
/// <param name="DaysOfStock">Stokta kalma gün sayısı; hesaplanamıyorsa <c>null</c>.</param>
/// <param name="Statuses">Stok durum dağılımı.</param>
/// <param name="Groups">Grup bazlı görünüm.</param>
/// <param name="Rows">Satır bazlı stok listesi.</param>
public sealed record StockTurnoverDto(
    DateOnly FromDate,
    DateOnly ToDate,
    int Days,
    Guid? BranchId,
    int FastDays,
    int SlowDays,
    decimal ClosingValue,
    decimal AverageValue,
    decimal Cogs,
    decimal Turnover,
    decimal AnnualTurnover,
    decimal? DaysOfStock,
    IReadOnlyList<StockTurnoverStatusDto> Statuses,
    IReadOnlyList<StockTurnoverGroupDto> Groups,
    IReadOnlyList<StockTurnoverRowDto> Rows);
