/*
 * Declares a company-scoped request for a list of market sales order DTOs, with optional filters
 * and a row limit.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Queries;

/// <summary>
/// Only CompanyId is required; every filter defaults to null, while Limit defaults to 200 and may
/// still be passed as null.
/// </summary>
public record ExportMarketSalesOrdersQuery(
    Guid CompanyId,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    string? Status = null,
    Guid? CustomerLedgerId = null,
    Guid? RouteId = null,
    string? OrderNumber = null,
    int? Limit = 200
) : IRequest<List<MarketSalesOrderDto>>, ICompanyScopedRequest;
