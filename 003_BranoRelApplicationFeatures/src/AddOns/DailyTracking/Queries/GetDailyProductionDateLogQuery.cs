/*
 * Defines a company-scoped MediatR request for a company and date, with an optional stock item
 * group id and a favourites flag that defaults to true, answered by a daily production summary
 * DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.DailyTracking.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Queries;

public record GetDailyProductionDateLogQuery(
    Guid CompanyId,
    DateOnly Date,
    Guid? StockItemGroupId = null,
    bool OnlyFavourites = true
) : IRequest<DailyProductionDateSummaryDto>, ICompanyScopedRequest;
