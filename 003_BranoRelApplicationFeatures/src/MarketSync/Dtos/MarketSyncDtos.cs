using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.MarketSync.Dtos;

/// <summary>
/// DTO representing stock item details with a quantity slab pricing.
/// </summary>
public record MarketPriceListItemSlabDto(
    Guid Id,
    Guid StockItemId,
    string ItemName,
    string ItemCode,
    decimal FromQuantity,
    decimal? ToQuantity,
    decimal Rate,
    decimal? DiscountPercent);

/// <summary>
/// DTO representing a price list array with quantity slabs.
/// </summary>
public record MarketPriceListDto(
    Guid Id,
    string Name,
    DateOnly ApplicableFrom,
    DateOnly? ApplicableTo,
    bool IsActive,
    List<MarketPriceListItemSlabDto> Slabs,
    List<string> AssignedCustomerNames);
