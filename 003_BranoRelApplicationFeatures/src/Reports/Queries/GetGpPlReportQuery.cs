using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// GP vs P&amp;L reconciliation report for a company, optionally limited to a
/// date range and an item group.
/// </summary>
public record GetGpPlReportQuery(
    Guid CompanyId,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    bool? UseStockLedger = null,
    Guid? ItemGroupId = null) : IRequest<GpPlReportDto>, ICompanyScopedRequest;
