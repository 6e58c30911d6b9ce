using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>الذمم المدينة الكبرى (Top-N من تقرير أعمار الذمم المدينة).</summary>
public record GetTopReceivablesReportQuery(
    Guid CompanyId,
    int           Limit         = 10,
    DateOnly?     AsOfDate      = null,
    Guid?         AccountGroupId = null) : IRequest<TopReceivablesReportDto>, ICompanyScopedRequest;
