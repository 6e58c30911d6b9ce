/*
 * Requests a movement analysis for one company over a date range, optionally narrowed to a stock
 * item, stock group or stock category.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetMovementAnalysisQuery(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate,
    Guid? StockItemId = null,
    Guid? StockGroupId = null,
    Guid? StockCategoryId = null) : IRequest<MovementAnalysisDto>, ICompanyScopedRequest;
