/*
 * Request for drill-down detail on one GP/P&L head over a date range, scoped to one company, with
 * optional report period, stock-ledger and item-group filters.
 */
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetGpPlDrillDownQuery(
    Guid CompanyId,
    string HeadKey,
    DateOnly FromDate,
    DateOnly ToDate,
    string? PeriodLabel = null,
    DateOnly? ReportFromDate = null,
    DateOnly? ReportToDate = null,
    bool? UseStockLedger = null,
    Guid? ItemGroupId = null) : IRequest<GpPlDrillDownDto>, ICompanyScopedRequest;
