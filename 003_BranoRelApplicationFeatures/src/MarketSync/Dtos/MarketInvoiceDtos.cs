/*
 * Immutable data shapes for a sales invoice and its line items, with each invoice carrying its
 * lines in Items.
 */
namespace BranoRel.Application.Features.MarketSync.Dtos;

/// <summary>
/// One invoice line; StockItemId is nullable, so a line can exist without a linked stock item.
/// </summary>
public record MarketSalesInvoiceItemDto(
    Guid Id,
    Guid? StockItemId,
    string ItemName,
    string ItemCode,
    string HsnCode,
    decimal Quantity,
    string UnitName,
    decimal Rate,
    decimal DiscountPercent,
    decimal DiscountAmount,
    decimal GstRate,
    decimal TaxAmount,
    decimal Amount
);

/// <summary>
/// Header totals are stored values, not computed from Items here.
/// </summary>
public record MarketSalesInvoiceDto(
    Guid Id,
    string InvoiceNumber,
    DateOnly InvoiceDate,
    Guid PartyLedgerId,
    string PartyName,
    string? PartyGstin,
    string? PartyPhone,
    string? PartyAddress,
    decimal SubTotal,
    decimal TaxTotal,
    decimal RoundOff,
    decimal TotalAmount,
    string Status,
    string? ReferenceNumber,
    string? Irn,
    string? EwbNumber,
    string PaymentStatus,
    List<MarketSalesInvoiceItemDto> Items
);
