/*
 * Request for company statistics; FromDate and ToDate are both optional and may be null.
 */
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetStatisticsQuery(
    Guid CompanyId,
    DateOnly? FromDate,
    DateOnly? ToDate) : IRequest<StatisticsDto>, ICompanyScopedRequest;
