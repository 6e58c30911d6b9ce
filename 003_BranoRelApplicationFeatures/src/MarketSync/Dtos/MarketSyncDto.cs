/*
 * Positional records carry one sales order: a header with invoice, delivery and load-sheet fields,
 * and its lines as a nested list.
 */
using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.MarketSync.Dtos;

/// <summary>
/// One order line; the record itself does not tie Amount to Quantity times Rate.
/// </summary>
public record MarketSalesOrderLineDto(
    Guid StockItemId,
    string ItemName,
    string ItemCode,
    decimal Quantity,
    string UnitName,
    decimal Rate,
    decimal Amount,
    string Remarks);

/// <summary>
/// Record equality compares Items by list reference, not by contents, and the list itself stays
/// mutable.
/// </summary>
public record MarketSalesOrderDto(
    Guid Id,
    string VoucherNumber,
    string MarketOrderNumber,
    DateOnly OrderDate,
    Guid? CustomerLedgerId,
    string CustomerName,
    string RouteName,
    string Status,
    string ApprovalStatus,
    Guid? InvoiceVoucherId,
    string InvoiceNumber,
    DateOnly? InvoiceDate,
    string InvoiceStatus,
    string DeliveryStatus,
    string VehicleNumber,
    string DriverName,
    string DriverPhone,
    string LoadSheetNumber,
    string LoadSheetStatus,
    decimal TotalQuantity,
    decimal TotalAmount,
    string Narration,
    List<MarketSalesOrderLineDto> Items);
