/*
 * Carries the data for creating a stock item as a MediatR request whose handler answers with a
 * StockItemDto. The required values come first in positional order, and every later parameter
 * defaults to null, or to false for IsFavorite, so callers may omit them.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Inventory.Commands;

/// <summary>
/// The record itself checks nothing. For example, AlternateUnitId and AlternateUnitConversionFactor
/// can each be set without the other, and an omitted GstRatePercent or Mrp stays null rather than
/// zero.
/// </summary>
public record CreateStockItemCommand(
    Guid   CompanyId,
    string Name,
    Guid   UnitId,
    decimal SalesRate,
    decimal PurchaseRate,
    decimal OpeningStockQty,
    decimal OpeningStockRate,
    string  HsnCode,
    decimal? GstRatePercent,
    List<string>? Aliases = null,
    string? PartNumber = null,
    string? Barcode = null,
    // alternate unit
    Guid?    AlternateUnitId = null,
    decimal? AlternateUnitConversionFactor = null,
    // group + favorite
    Guid?   ItemGroupId = null,
    bool    IsFavorite = false,
    // additional fields
    string? UanCode = null,
    string? ProductType = null,
    string? Category = null,
    Guid?   StockCategoryId = null,
    decimal? Moq = null,
    string? Material = null,
    decimal? NetWeight = null,
    decimal? GrossWeight = null,
    string? LeadTime = null,
    string? Description = null,
    string? CostingMethod = null,
    string? StandardCostsJson = null,
    // MRP + ReorderLevel
    decimal? Mrp = null,
    decimal? ReorderLevel = null
) : IRequest<StockItemDto>, ICompanyScopedRequest;
