/*
 * Creates a bill of materials for a stock item. The validator requires a positive output quantity
 * and at least one component, each with a positive quantity. The handler loads the output item
 * within the company and builds the bill in that item's unit. It confirms that each component item
 * exists in the same company before adding it, then saves. Finally it reloads the bill with its
 * item, unit and component items, so the DTO can carry their names and symbols.
 */
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;
using FluentValidation;

namespace BranoRel.Application.Features.Inventory.Commands;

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

public class CreateStockItemBomCommandValidator : AbstractValidator<CreateStockItemBomCommand>
{
    public CreateStockItemBomCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.StockItemId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.OutputQuantity).GreaterThan(0);
        // An empty list fails with this message. A null list also fails NotEmpty, so it stops at
        // validation.
        RuleFor(x => x.Components).NotEmpty().WithMessage("At least one component is required for a Bill of Materials.");
        RuleForEach(x => x.Components).ChildRules(c =>
        {
            c.RuleFor(x => x.ComponentStockItemId).NotEmpty();
            c.RuleFor(x => x.Quantity).GreaterThan(0);
        });
    }
}

public class CreateStockItemBomCommandHandler
    : IRequestHandler<CreateStockItemBomCommand, BomDto>
{
    private readonly IApplicationDbContext _db;
    public CreateStockItemBomCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<BomDto> Handle(CreateStockItemBomCommand request, CancellationToken cancellationToken)
    {
        // The item's UnitId becomes the unit of the bill, so output quantity is measured in the
        // item's own unit.
        var stockItem = await _db.StockItems
            .FirstOrDefaultAsync(s => s.CompanyId == request.CompanyId && s.Id == request.StockItemId, cancellationToken)
            ?? throw new NotFoundException("StockItem", request.StockItemId);

        var bom = new BillOfMaterial(
            request.CompanyId,
            request.StockItemId,
            request.Name,
            request.OutputQuantity,
            stockItem.UnitId,
            request.IsDefault);

        // Each component needs its own existence query. A missing one throws before
        // SaveChangesAsync, so nothing from this request is stored.
        foreach (var component in request.Components)
        {
            if (!await _db.StockItems.AnyAsync(s => s.CompanyId == request.CompanyId && s.Id == component.ComponentStockItemId, cancellationToken))
                throw new NotFoundException("StockItem", component.ComponentStockItemId);
            bom.AddComponent(component.ComponentStockItemId, component.Quantity, null, component.Notes);
        }

        _db.BillOfMaterials.Add(bom);
        await _db.SaveChangesAsync(cancellationToken);

        // The reload fills the navigation properties the DTO reads. FirstAsync is used because the
        // row was saved just above.
        var saved = await _db.BillOfMaterials
            .Include(b => b.StockItem)
            .Include(b => b.Unit)
            .Include(b => b.Components).ThenInclude(c => c.ComponentStockItem)
            .FirstAsync(b => b.Id == bom.Id, cancellationToken);

        // Missing item names fall back to an empty string, while missing unit symbols stay null.
        return new BomDto(
            saved.Id, saved.StockItemId, saved.StockItem?.Name ?? "", saved.Name,
            saved.OutputQuantity, saved.Unit?.Symbol, saved.IsDefault,
            saved.Components.Select(c => new BomComponentDto(
                c.Id, c.ComponentStockItemId, c.ComponentStockItem?.Name ?? "", c.Unit?.Symbol, c.Quantity, c.Notes)).ToList());
    }
}
