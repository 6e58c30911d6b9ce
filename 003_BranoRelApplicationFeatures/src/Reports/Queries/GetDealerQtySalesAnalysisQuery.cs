/*
 * Defines a MediatR request for a DealerQtySalesAnalysisDto covering one company, account group
 * and item group.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Both dates default to null, and GrowthPercent defaults to 15 when omitted.
/// </summary>
public record GetDealerQtySalesAnalysisQuery(
    Guid CompanyId,
    Guid AccountGroupId,
    Guid ItemGroupId,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    decimal GrowthPercent = 15m
) : IRequest<DealerQtySalesAnalysisDto>, ICompanyScopedRequest;
