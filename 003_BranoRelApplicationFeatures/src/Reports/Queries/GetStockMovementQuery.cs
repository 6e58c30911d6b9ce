/*
 * Defines the request for a company-scoped stock movement report over a date range, optionally
 * narrowed to given stock items or to one stock group.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetStockMovementQuery(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyCollection<Guid>? StockItemIds = null,
    Guid? StockGroupId = null) : IRequest<StockMovementDto>, ICompanyScopedRequest;
