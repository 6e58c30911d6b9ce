using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Detailed summary for the executive dashboard of a company.
/// </summary>
public record GetDetailedDashboardSummaryQuery(
    Guid CompanyId,
    DateOnly? AsOfDate = null,
    int Top = 10) : IRequest<DetailedDashboardSummaryDto>, ICompanyScopedRequest;
