namespace BranoRel.Application.Features.Vouchers.Quotations;

/// <summary>
/// One row in the "Custom Quotation — Details" modal.
/// </summary>
public record QuotationLineInput(
    Guid StockItemId,
    decimal Quantity,
    decimal DpPrice,
    decimal? OriginalDpPrice,
    decimal? MarginPercent,
    string? ItemName = null,
    string? UnitSymbol = null,
    string? HsnCode = null,
    // Per-line tax rate; null when none is given for the line.
    decimal? GstRatePercent = null);
