/*
 * Defines a MediatR request, answered with a GstSummaryDto, for one company and date range, with
 * Gstin defaulting to null.
 */
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetGstSummaryQuery(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate,
    string? Gstin = null) : IRequest<GstSummaryDto>, ICompanyScopedRequest;
