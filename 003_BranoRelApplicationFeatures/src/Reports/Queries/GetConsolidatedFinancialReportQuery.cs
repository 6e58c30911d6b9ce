/*
 * A MediatR request for one company's consolidated financial report, with optional date range and
 * branch filters that default to null.
 */
using System;
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetConsolidatedFinancialReportQuery(
    Guid CompanyId,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    Guid? BranchId = null
) : IRequest<ConsolidatedFinancialReportDto>, ICompanyScopedRequest;
