/*
 * Describes a company-scoped request for market stock items, where active-only defaults to true
 * and the stock group filter and result limit are optional.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;

namespace BranoRel.Application.Features.MarketSync.Queries;

public record ExportMarketItemsQuery(Guid CompanyId, bool OnlyActive = true, Guid? StockGroupId = null, int? Limit = null)
    : IRequest<List<MarketStockItemDto>>, ICompanyScopedRequest;
