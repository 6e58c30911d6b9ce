/*
 * Defines a MediatR request for a company's top moving stock items, answered with a
 * TopMovingStockItemsDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// The date range and item group default to null; when omitted, Take is 10 and Scope is Month.
/// </summary>
public record GetTopMovingStockItemsQuery(
    Guid CompanyId,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    int Take = 10,
    Guid? ItemGroupId = null,
    TopCustomersScope Scope = TopCustomersScope.Month) : ICompanyScopedRequest, IRequest<TopMovingStockItemsDto>;
