/*
 * MediatR request for a company's stock valuation history, answered with a
 * StockValuationHistoryDto.
 */
using System;
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// LedgerId defaults to null, so callers may leave it out.
/// </summary>
public record GetStockValuationHistoryQuery(
    Guid CompanyId,
    Guid? LedgerId = null
) : IRequest<StockValuationHistoryDto>, ICompanyScopedRequest;
