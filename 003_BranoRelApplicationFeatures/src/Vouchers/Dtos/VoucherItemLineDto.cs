namespace BranoRel.Application.Features.Vouchers.Dtos;

/// <summary>
/// Read shape for one stock line of an inventory voucher: the item and unit names, quantity,
/// rate, amount and narration, the HSN code and GST rate of the line, and
/// <see cref="IsInward"/> for the stock direction (receipt vs issue).
/// </summary>
public record VoucherItemLineDto(
    Guid Id,
    Guid StockItemId,
    string StockItemName,
    string UnitSymbol,
    decimal Quantity,
    decimal Rate,
    decimal Amount,
    string Narration,
    string HsnCode = null,
    decimal? GstRatePercent = null,
    bool IsInward = true);
