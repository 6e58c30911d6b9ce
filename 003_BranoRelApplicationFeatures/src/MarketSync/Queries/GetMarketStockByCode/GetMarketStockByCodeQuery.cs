using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Queries.GetMarketStockByCode;

/// <summary>
/// Query to retrieve a single stock item by its unique code.
/// </summary>
/// <param name="Code">The exact unique uppercase stock item code to look up.</param>
public record GetMarketStockByCodeQuery(string Code) : IRequest<Result<MarketStockItemDto>>;
