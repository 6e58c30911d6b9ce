/*
 * Immutable input describing one stock line of a voucher command.
 */
namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>
/// IsInward is true unless a caller passes false explicitly.
/// </summary>
public record VoucherItemLineInput(
    Guid StockItemId,
    decimal Quantity,
    decimal Rate,
    decimal Amount,
    string Narration,
    bool IsInward = true);
