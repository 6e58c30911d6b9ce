/*
 * Request for a company's daily tracking sheet, optionally as of a date, limited to one stock item
 * group or to favourites.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.DailyTracking.Dtos;
using BranoRel.Domain.Entities.AddOns;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Queries;

public record GetDailyTrackingSheetQuery(
    Guid CompanyId,
    DateOnly? AsOnDate = null,
    Guid? StockItemGroupId = null,
    bool OnlyFavourites = false) : IRequest<DailyStockSheetDto>, ICompanyScopedRequest;
