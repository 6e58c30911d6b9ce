using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Commands;

/// <summary>
/// Quantity is how much of the component goes into OutputQuantity units of the item.
/// </summary>
public record CreateBomComponentInput(
    Guid ComponentStockItemId,
    decimal Quantity,
    string? Notes = null
);

public record CreateStockItemBomCommand(
    Guid CompanyId,
    Guid StockItemId,
    string Name,
    decimal OutputQuantity,
    List<CreateBomComponentInput> Components,
    bool IsDefault = true
) : IRequest<BomDto>, ICompanyScopedRequest;
