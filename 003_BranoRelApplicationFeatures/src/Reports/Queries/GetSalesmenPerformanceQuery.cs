/*
 * Defines a MediatR request that returns a salesman performance report for one company, with
 * optional start and end dates.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// FromDate and ToDate default to null, so callers may construct the query with only CompanyId.
/// </summary>
public record GetSalesmenPerformanceQuery(
    Guid CompanyId,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null) : IRequest<SalesmanPerformanceReportDto>, ICompanyScopedRequest;
