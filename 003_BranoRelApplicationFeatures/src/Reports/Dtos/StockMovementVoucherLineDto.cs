namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Voucher-level detail behind a stock movement row.
/// </summary>
public record StockMovementVoucherLineDto(
    Guid VoucherId,
    DateOnly VoucherDate,
    string VoucherNumber,
    string VoucherTypeName,
    string PartyLedgerName,
    string Narration,
    decimal Quantity,
    decimal Rate,
    decimal Amount);
