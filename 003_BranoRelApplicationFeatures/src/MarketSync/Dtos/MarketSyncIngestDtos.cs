/*
 * Positional records for market sync ingest: monthly salesman targets, a batch pairing salesmen
 * with targets, and priced, discounted, taxed order lines.
 */
using System.Collections.Generic;

namespace BranoRel.Application.Features.MarketSync.Dtos;

public record MarketTargetDto(
    int Year,
    int Month,
    string SalesmanEmail,
    string SalesmanName,
    decimal TargetAmount,
    decimal TargetQuantity,
    string StockGroupName,
    string Remarks
);

/// <summary>
/// Record equality compares these lists by reference, so two batches with identical contents are
/// not equal.
/// </summary>
public record MarketSalesmenTargetIngestDto(
    List<MarketSalesmanDto> Salesmen,
    List<MarketTargetDto> Targets
);

public record MarketSalesOrderItemDto(
    string ItemCode,
    string ItemName,
    decimal Quantity,
    string Unit,
    decimal UnitPrice,
    decimal DiscountPercent,
    decimal DiscountAmount,
    decimal GstRate,
    decimal TaxAmount,
    decimal TotalAmount,
    string Remarks
);
