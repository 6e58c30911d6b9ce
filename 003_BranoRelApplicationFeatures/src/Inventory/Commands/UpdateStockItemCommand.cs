/*
 * Defines the immutable MediatR request to update a stock item, identified by Id and CompanyId,
 * whose handler must return a StockItemDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Inventory.Commands;

/// <summary>
/// Parameters from ItemGroupId onward default to null, so callers need pass only the first twelve
/// values. Record equality compares every member, and Aliases is compared by list reference rather
/// than by contents.
/// </summary>
public record UpdateStockItemCommand(
    Guid Id,
    Guid CompanyId,
    string Name,
    decimal SalesRate,
    decimal PurchaseRate,
    string? HsnCode,
    decimal? GstRatePercent,
    List<string>? Aliases,
    string? PartNumber,
    string? Barcode,
    Guid? AlternateUnitId,
    decimal? AlternateUnitConversionFactor,
    Guid? ItemGroupId = null,
    bool? IsFavorite = null,
    string? UanCode = null,
    string? ProductType = null,
    string? Category = null,
    Guid? StockCategoryId = null,
    decimal? Moq = null,
    string? Material = null,
    decimal? NetWeight = null,
    decimal? GrossWeight = null,
    string? LeadTime = null,
    string? Description = null,
    string? CostingMethod = null,
    string? StandardCostsJson = null,
    decimal? Mrp = null,
    decimal? ReorderLevel = null,
    bool? IsActive = null) : IRequest<StockItemDto>, ICompanyScopedRequest;
