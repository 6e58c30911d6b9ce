using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.LoadSheets;

/// <summary>
/// Item represents a unique product aggregated across all selected vouchers for a party route.
/// </summary>
public record LoadSheetItemDto(
    Guid StockItemId,
    string ItemName,
    string ItemCode,
    string GroupName,
    string UnitName,
    decimal Quantity,
    string? AlternateUnitName,  // e.g., "Bags"
    decimal? AlternateQuantity,
    string? PackText,           // e.g., "36 Kgs"
    decimal Amount,
    decimal Weight,
    int Drops,                  // Drops represents party-wise rows
    List<LoadSheetItemDropDto> DropDetails, // The party-wise breakup
    decimal AmountWithTax = 0
);
