/*
 * Request for a margin explanation of one stock item in a company over a date range.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetMarginExplainQuery(
    Guid CompanyId,
    Guid StockItemId,
    DateOnly FromDate,
    DateOnly ToDate) : IRequest<MarginExplainDto>, ICompanyScopedRequest;
