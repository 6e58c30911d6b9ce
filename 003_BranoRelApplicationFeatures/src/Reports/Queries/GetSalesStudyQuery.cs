/*
 * Request for a month-by-month sales study of one company, covering FromDate through ToDate
 * inclusive.
 */
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetSalesStudyQuery(Guid CompanyId, DateOnly FromDate, DateOnly ToDate)
    : IRequest<SalesStudyDto>, ICompanyScopedRequest;
