/*
 * MediatR request for one company's daily production matrix for a given year and month, answered
 * with a DailyProductionMatrixDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.DailyTracking.Dtos;
using MediatR;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Queries;

/// <summary>
/// OnlyFavourites is true unless the caller sets it to false.
/// </summary>
public record GetDailyProductionMatrixQuery(Guid CompanyId, int Year, int Month, bool OnlyFavourites = true) : IRequest<DailyProductionMatrixDto>, ICompanyScopedRequest;
