using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Queries.GetMarketPriceListsDelta;

/// <summary>
/// Query to retrieve price lists modified on or after a given timestamp containing all quantity slabs.
/// </summary>
public record GetMarketPriceListsDeltaQuery(DateTime LastSync) : IRequest<Result<List<MarketPriceListDto>>>;
