/*
 * Declares the MediatR request that carries one Market Connect sales order for the given company.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Commands;

/// <summary>
/// Answered with a MarketSalesOrderIngestResultDto.
/// </summary>
public record IngestMarketSalesOrderCommand(Guid CompanyId, MarketSalesOrderIngestDto Order)
    : IRequest<MarketSalesOrderIngestResultDto>, ICompanyScopedRequest;
