using System;
using MediatR;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Sales Order Fulfilment — the order-book-to-despatch view for a company over a date window
/// (<paramref name="FromDate"/> - <paramref name="ToDate"/>). <paramref name="PartyLedgerId"/>
/// (the Party filter) and <paramref name="StockItemId"/> (the Item filter) are optional.
/// Tenant-scoped through <see cref="ICompanyScopedRequest"/>.
/// </summary>
public record GetSalesOrderFulfilmentQuery(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate,
    Guid? PartyLedgerId = null,
    Guid? StockItemId = null,
    DateOnly? Today = null
) : IRequest<SalesOrderFulfilmentDto>, ICompanyScopedRequest;
