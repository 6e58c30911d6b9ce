using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// A supplier who also supplies at least one item in the configured key-material
/// group, together with their purchase metrics for those key-material items only.
/// </summary>
public record KeyMaterialSupplierOptionDto(
    Guid    LedgerId,
    string? SupplierName,
    int     Rank,              // 1 = top supplier for this item, 2 = second, etc.
    decimal TotalQty,          // qty purchased in this item from this supplier
    decimal TotalValue,        // purchase value
    decimal AvgRate,           // average rate
    decimal LatestMonthRate,   // rate in the most recent month
    string? LatestMonthLabel,  // null when no purchases in range
    decimal MinMonthlyRate,    // lowest rate across any single month for this item
    decimal MaxMonthlyRate,    // highest rate across any single month for this item
    int     MonthsSupplied,    // number of distinct months this supplier supplied this item
    int     MonthsWon          // number of months in which this supplier was the #1
);

/// <summary>
/// A key-material stock item and the suppliers (ranked by purchase share) who
/// also supplied that item somewhere in the range.
/// </summary>
public record KeyMaterialItemDto(
    Guid                              StockItemId,
    string                            ItemName,
    string                            Unit,
    string                            ItemGroupName,
    decimal                           TotalQty,        // TotalQty of item in range
    decimal                           TotalPurchaseValue,
    int                               SupplierCount,
    IReadOnlyList<KeyMaterialSupplierOptionDto> TopSuppliers  // suppliers who supplied this item
);

/// <summary>
/// Group-by-item report: key-material stock items (configured group),
/// each with every supplier who also supplied that item, across all months.
/// </summary>
public record KeyMaterialSupplierReportDto(
    DateOnly                   FromDate,
    DateOnly                   ToDate,
    bool                       IsConfigured,           // false = admin must set the AppSetting first
    string?                    ConfiguredGroupName,    // null when not configured
    IReadOnlyList<KeyMaterialItemDto> Items,
    decimal                    GrandTotalPurchaseValue, // sum across all items in range
    int                        ConfiguredItemCount     = 0,
    int                        RawPurchaseLineCount    = 0,   // diagnostic: raw purchase lines in range
    int                        SupplierLedgerCount     = 0    // diagnostic: supplier ledgers
);
