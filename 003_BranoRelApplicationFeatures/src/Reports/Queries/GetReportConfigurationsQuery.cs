/*
 * Declares a MediatR request for one company's report configurations, answered with a
 * ReportConfigurationsDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetReportConfigurationsQuery(Guid CompanyId) : IRequest<ReportConfigurationsDto>, ICompanyScopedRequest;
