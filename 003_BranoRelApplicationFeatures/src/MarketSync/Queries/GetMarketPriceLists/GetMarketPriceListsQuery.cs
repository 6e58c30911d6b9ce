using System.Collections.Generic;
using System.Text.Json.Serialization;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Queries.GetMarketPriceLists;

/// <summary>
/// Query to list all registered price lists containing their quantity tiers.
/// </summary>
public record GetMarketPriceListsQuery : IRequest<Result<List<MarketPriceListDto>>>;
