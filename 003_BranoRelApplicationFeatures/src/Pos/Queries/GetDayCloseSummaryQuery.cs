/*
 * Declares the request for a company's day-close summary on one date, answered with a
 * DayCloseSummaryDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Pos.Common;
using BranoRel.Application.Features.Pos.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Pos.Queries;

public record GetDayCloseSummaryQuery(Guid CompanyId, DateOnly Date)
    : IRequest<DayCloseSummaryDto>, ICompanyScopedRequest;
