using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Per-line detail of all the purchase/sale invoices that contributed to the
/// date range's stock movement for one stock item, with quantity and amount totals.
/// </summary>
public record StockMovementVouchersDto(
    DateOnly FromDate,
    DateOnly ToDate,
    Guid StockItemId,
    string ItemName,
    string UnitSymbol,
    bool IsInward,
    IReadOnlyList<StockMovementVoucherLineDto> Lines,
    decimal TotalQuantity,
    decimal TotalAmount);
