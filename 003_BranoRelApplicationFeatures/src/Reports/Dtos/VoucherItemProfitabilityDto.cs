using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// One source contribution to a line's COGS — for MovingAverage we surface each purchase that
/// fed the pool the line drew from; for FIFO we surface the oldest lot the line consumed; for
/// Specific we surface the SpecificCost value itself (so the user can trace it manually).
///
/// `SourceVoucherId` is nullable because the AverageCost pool aggregates contributions across
/// many purchase vouchers — the pool isn't tied to a single source document. For those rows
/// the UI renders "متوسط مجمّع" / "Pool" instead of a link.
/// </summary>
public record CostSourceLineDto(
    Guid?           SourceVoucherId,
    DateOnly        SourceDate,
    string          SourceVoucherNumber,
    VoucherCategory? SourceCategory,
    decimal         Quantity,
    decimal         Rate,
    decimal         Amount,
    /// <summary>
    /// Optional voucher-type display name (e.g. "فاتورة مشتريات" / "Purchases Bill") that
    /// the handler resolves from the source voucher's VoucherType when present. The UI uses
    /// it to label rows in the inline breakdown without an extra round-trip.
    /// </summary>
    string? SourceTypeName = null,
    /// <summary>Free-form note for "Pool" / "FIFO remainder" / "Specific" rows.</summary>
    string? Note = null);

/// <summary>
/// One stock-item line of an outbound voucher with its COGS computed under the active cost
/// method. <c>Quantity</c> / <c>Rate</c> echo the voucher's posted figures; <c>Cogs</c> is the
/// cost of goods sold (Amount in expense-debit terms); <c>GrossProfit</c> = SalesValue − Cogs
/// and <c>GrossProfitPercent</c> = (GrossProfit / SalesValue) × 100. The cost-breakdown list
/// shows where each unit of cost came from.
///
/// `SalesValue` is the AFTER-DISCOUNT amount of the line — the actual value the customer paid
/// for this line (e.g. 100 × 500 = 50,000 with 10% discount → 45,000). The pre-discount value
/// is recoverable from `totalSalesValue / (1 - DiscountPercent/100)` if the UI needs it.
/// </summary>
public record VoucherItemProfitabilityLineDto(
    Guid                              StockItemId,
    string                            ItemName,
    string                            UnitSymbol,
    decimal                           Quantity,
    decimal                           Rate,
    decimal                           SalesValue,
    decimal                           Cogs,
    decimal                           GrossProfit,
    decimal                           GrossProfitPercent,
    IReadOnlyList<CostSourceLineDto>  CostSources);

/// <summary>
/// Per-voucher profitability summary — drives the two-section breakdown shown on Sales Bills
/// and POS Invoices when the user enables the "عرض تحليل الربحية" toggle.
/// </summary>
/// <param name="VoucherId">Source voucher Id.</param>
/// <param name="Lines">Stock-item lines with per-line cost decomposition.</param>
/// <param name="TotalSalesValue">Sum of <c>BaseAmount</c> across all lines (after-discount subtotal).</param>
/// <param name="TotalCogs">Sum of line <c>Cogs</c> — the total cost of goods sold for this voucher.</param>
/// <param name="TotalGrossProfit">SalesValue − Cogs, computed once at the voucher level.</param>
/// <param name="CostMethod">Active method label snapshot — for the chip in the modal.</param>
/// <param name="CostMethodDescription">Localised human-readable description (matches the Settings dropdown).</param>
public record VoucherItemProfitabilityDto(
    Guid                                     VoucherId,
    IReadOnlyList<VoucherItemProfitabilityLineDto> Lines,
    decimal                                  TotalSalesValue,
    decimal                                  TotalCogs,
    decimal                                  TotalGrossProfit,
    string?                                  CostMethod            = null,
    string?                                  CostMethodDescription = null);
