namespace BranoRel.Application.Features.Reports.Dtos;

/// <param name="Total">Sum of Amount over the returned lines (register page, per spec 32 §20.3 Direction 9a/b).</param>
/// <param name="TotalCogs">
/// Remains null on this endpoint (spec 32 Direction 9a + clarification 1):
/// the voucher register page renders no GP panel.
/// </param>
public record StockItemVouchersDto(
    DateOnly FromDate,
    DateOnly ToDate,
    Guid StockItemId,
    string ItemName,
    IReadOnlyList<VoucherRegisterLineDto> Lines,
    decimal Total,
    decimal? TotalCogs = null,
    decimal? TotalGrossProfit = null,
    decimal? TotalGrossProfitPercent = null);
