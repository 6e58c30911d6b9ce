/*
 * Defines a return's planned voucher lines, item lines and total, plus a record tracking how much
 * of each source item line is returned.
 */
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.Vouchers.Returns;

internal sealed record ReturnPlan(
    IReadOnlyList<VoucherLineInput> Lines,
    List<VoucherItemLineInput> ItemLines,
    decimal Total);

/// <summary>
/// A line with no stock item gets a zero tax weight.
/// </summary>
internal sealed class ItemShare
{
    public required VoucherItemLine Line { get; init; }
    /// <summary>
    /// Starts at zero and, unlike Line, can change after construction.
    /// </summary>
    public decimal Returned { get; set; }
    /// <summary>
    /// The item's contribution to the taxable base — AMOUNT × GSTRATE.
    /// </summary>
    public decimal TaxWeight => Line.Amount * (Line.StockItem?.GstRatePercent ?? 0m);
}
