/*
 * A MediatR request asking for an HsnSummaryDto for one company over a date range, with an
 * optional GSTIN.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetHsnSummaryQuery(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate,
    string? Gstin = null) : IRequest<HsnSummaryDto>, ICompanyScopedRequest;
