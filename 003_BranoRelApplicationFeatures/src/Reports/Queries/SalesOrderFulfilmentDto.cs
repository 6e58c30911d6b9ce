using System;
using System.Collections.Generic;
using MediatR;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// The Sales Order Fulfilment report: the sales orders in a date window for one company, each
/// with its per-item lines, together with window totals of ordered, dispatched and pending
/// quantity / value.
/// </summary>
/// <param name="Items">One row per sales order in the window.</param>
/// <param name="Lines">Every per-item line across the orders in <paramref name="Items"/>.</param>
/// <param name="OrderCount">The number of orders in the window.</param>
/// <param name="OpenOrderCount">The number of orders that are not completely fulfilled.</param>
/// <param name="FulfilmentPercent">The overall fulfilment percentage for the window.</param>
public sealed record SalesOrderFulfilmentDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<SalesOrderFulfilmentItemDto> Items,
    IReadOnlyList<SalesOrderFulfilmentLineDto> Lines,
    int OrderCount,
    int OpenOrderCount,
    decimal TotalOrderedQty,
    decimal TotalDispatchedQty,
    decimal TotalPendingQty,
    decimal TotalOrderedValue,
    decimal TotalPendingValue,
    decimal FulfilmentPercent);
