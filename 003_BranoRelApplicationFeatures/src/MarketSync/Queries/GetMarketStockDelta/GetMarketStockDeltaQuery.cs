using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities;
using MediatR;

namespace BranoRel.Application.Features.MarketSync.Queries.GetMarketStockDelta;

/// <summary>
/// Query to retrieve stock items modified on or after a given timestamp.
/// </summary>
public record GetMarketStockDeltaQuery(System.DateTime LastSync) : IRequest<Result<List<MarketStockItemDto>>>;
