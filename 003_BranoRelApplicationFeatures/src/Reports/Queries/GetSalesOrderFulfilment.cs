/*
 * Declares the two result shapes of a sales-order fulfilment report: a summary per stock item and
 * a detail row per order line, both carrying StockItemId.
 */
namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Item summary with order and customer counts as int, quantities and values as decimal, and a
/// nullable OldestPendingOrderDate.
/// </summary>
public sealed record SalesOrderFulfilmentItemDto(
    Guid StockItemId,
    string ItemName,
    string? UnitSymbol,
    string? ItemGroupName,
    int OrderCount,
    int CustomerCount,
    decimal OrderedQty,
    decimal DispatchedQty,
    decimal PendingQty,
    decimal ShortClosedQty,
    decimal ExtraDispatchedQty,
    decimal FulfilmentPercent,
    decimal OrderedValue,
    decimal PendingValue,
    decimal StockInHand,
    decimal ToArrangeQty,
    DateOnly? OldestPendingOrderDate);

/// <summary>
/// Order-line detail; the invoice fields are nullable, so a line can have no invoice, and Status is
/// plain text.
/// </summary>
public sealed record SalesOrderFulfilmentLineDto(
    Guid OrderId,
    string OrderNumber,
    DateOnly OrderDate,
    Guid? PartyLedgerId,
    string? PartyName,
    Guid StockItemId,
    string ItemName,
    string? UnitSymbol,
    decimal OrderedQty,
    decimal DispatchedQty,
    decimal PendingQty,
    decimal ShortClosedQty,
    decimal Rate,
    string Status,
    Guid? InvoiceId,
    string? InvoiceNumber,
    DateOnly? InvoiceDate,
    int DaysOpen);
