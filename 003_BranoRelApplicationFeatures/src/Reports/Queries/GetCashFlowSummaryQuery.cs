/*
 * Carries a company id and a date range as a MediatR request answered with a CashFlowSummaryDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// The record does not check that FromDate falls before ToDate.
/// </summary>
public record GetCashFlowSummaryQuery(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate) : IRequest<CashFlowSummaryDto>, ICompanyScopedRequest;
