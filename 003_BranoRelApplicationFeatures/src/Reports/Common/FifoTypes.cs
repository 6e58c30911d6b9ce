using BranoRel.Domain.Enums;
using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Snapshot of a remaining FIFO layer at the moment a voucher event was processed.
/// </summary>
public record StockLayerSnapshot(DateOnly ReceivedDate, decimal Quantity, decimal Rate)
{
    /// <summary>
    /// Computed on each read, never stored: e.g. 12 units at 2.50 gives 30.00.
    /// </summary>
    public decimal Value => Quantity * Rate;
}

/// <summary>One row of the breakdown popup behind the COGS KPI tile.</summary>
public record CostSource(
    Guid? SourceVoucherId,
    DateOnly SourceDate,
    string SourceVoucherNumber,
    VoucherCategory? SourceCategory,
    decimal Quantity,
    decimal Rate,
    string? SourceTypeName = null,
    string? Note = null)
{
    /// <summary>
    /// Quantity times Rate for this source only; the Amounts of one event's Sources should together
    /// make up its Cogs.
    /// </summary>
    public decimal Amount => Quantity * Rate;
}

/// <summary>One COGS event per Sales / Material-Out line. Carries the full FIFO source breakdown.</summary>
public record CogsEvent(
    Guid StockItemId,
    Guid VoucherId,
    DateOnly VoucherDate,
    string VoucherNumber,
    VoucherCategory Category,
    decimal Quantity,
    decimal SalesValue,
    decimal Cogs,
    IReadOnlyList<CostSource>? Sources = null)
{
    /// <summary>
    /// Positive when the sale earned more than its FIFO cost, negative for a loss; Material-Out
    /// lines with no sales value yield negative Cogs as profit.
    /// </summary>
    public decimal GrossProfit => SalesValue - Cogs;
}

/// <summary>Result of running FIFO for one item across the entire voucher timeline.</summary>
public record ItemFifoResult(
    Guid StockItemId,
    IReadOnlyList<CogsEvent> CogsEvents,
    IReadOnlyList<StockLayerSnapshot> RemainingLayers);
