/*
 * A MediatR request for one company's counter salesman performance report, with optional from and
 * to dates.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Both dates default to null, so a caller may leave out either bound.
/// </summary>
public record GetCounterSalesmenPerformanceQuery(
    Guid CompanyId,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null)
    : IRequest<CounterSalesmanPerformanceReportDto>, ICompanyScopedRequest;
