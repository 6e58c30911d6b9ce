/*
 * Defines a MediatR request, keyed by company and stock item ids, answered with a
 * CrossBranchItemStockDto.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Inventory.Queries;

public record GetCrossBranchStockQuery(Guid CompanyId, Guid StockItemId)
    : IRequest<CrossBranchItemStockDto>, ICompanyScopedRequest;
