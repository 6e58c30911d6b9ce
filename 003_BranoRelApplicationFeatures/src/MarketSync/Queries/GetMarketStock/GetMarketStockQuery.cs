using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Queries.GetMarketStock;

/// <summary>
/// Query to list all items (both active and inactive) for full catalog sync.
/// </summary>
public record GetMarketStockQuery : IRequest<Result<List<MarketStockItemDto>>>;
