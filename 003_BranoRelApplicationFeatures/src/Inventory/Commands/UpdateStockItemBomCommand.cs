/*
 * Replaces a company's bill of materials: the header and the whole component list are overwritten
 * from the command. The validator checks the input shape, and the handler then loads the existing
 * record and hands updates to the entity. It clears the old components, adds the requested ones
 * and registers the new component objects with the context before saving. Finally it reloads the
 * record with its related items to build the returned DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Commands;

public record UpdateStockItemBomCommand(
    Guid CompanyId,
    Guid BomId,
    string Name,
    decimal OutputQuantity,
    List<CreateBomComponentInput> Components,
    bool IsDefault = true) : IRequest<BomDto>, ICompanyScopedRequest;

public class UpdateStockItemBomCommandValidator : AbstractValidator<UpdateStockItemBomCommand>
{
    public UpdateStockItemBomCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.BomId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.OutputQuantity).GreaterThan(0);
        // An empty list is rejected here because the handler clears every existing component
        // before adding the requested ones.
        RuleFor(x => x.Components).NotEmpty()
            .WithMessage("At least one component raw material is required for a Bill of Materials.");
        RuleForEach(x => x.Components).ChildRules(c =>
        {
            c.RuleFor(x => x.ComponentStockItemId).NotEmpty();
            c.RuleFor(x => x.Quantity).GreaterThan(0);
        });
    }
}

public class UpdateStockItemBomCommandHandler : IRequestHandler<UpdateStockItemBomCommand, BomDto>
{
    private readonly IApplicationDbContext _db;

    public UpdateStockItemBomCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<BomDto> Handle(UpdateStockItemBomCommand request, CancellationToken cancellationToken)
    {
        // The lookup filters on both company and id, so an id belonging to another company gives
        // the same not-found error as a missing one.
        var bom = await _db.BillOfMaterials
            .Include(b => b.Components)
            .FirstOrDefaultAsync(b => b.CompanyId == request.CompanyId && b.Id == request.BomId, cancellationToken)
            ?? throw new NotFoundException("BillOfMaterial", request.BomId);

        // Apply header updates via the domain entity
        bom.UpdateHeader(request.Name, request.OutputQuantity, request.IsDefault);

        // This captures the component objects that exist before clearing, so the loop below can
        // pick out only those created by AddComponent.
        var before = bom.Components.ToHashSet();
        
        // Clear out existing components via Domain-managed clear
        bom.ClearComponents();

        // Insert the new component structures
        foreach (var c in request.Components)
        {
            // A component stock item must exist in the same company. Throwing here happens before
            // SaveChangesAsync, so the cleared and partly rebuilt list is never saved.
            if (!await _db.StockItems.AnyAsync(s => s.CompanyId == request.CompanyId && s.Id == c.ComponentStockItemId, cancellationToken))
                throw new NotFoundException("StockItem", c.ComponentStockItemId);
            bom.AddComponent(c.ComponentStockItemId, c.Quantity, notes: c.Notes);
        }

        // Track new components added to context explicitly
        var added = bom.Components.Where(c => !before.Contains(c));
        // Each new component is added to the context explicitly so that it is inserted on save.
        foreach (var c in added)
        {
            _db.BillOfMaterialComponents.Add(c);
        }

        await _db.SaveChangesAsync(cancellationToken);

        // The record is reloaded with the stock item, unit and component stock items included, so
        // the DTO can carry names and symbols.
        var updatedBom = await _db.BillOfMaterials
            .Include(b => b.StockItem).Include(b => b.Unit)
            .Include(b => b.Components).ThenInclude(c => c.ComponentStockItem)
            .FirstAsync(b => b.Id == bom.Id, cancellationToken);

        // A missing stock item name becomes an empty string, while a missing unit gives a null
        // symbol.
        return new BomDto(updatedBom.Id, updatedBom.StockItemId, updatedBom.StockItem?.Name ?? "",
            updatedBom.Name, updatedBom.OutputQuantity, updatedBom.Unit?.Symbol, updatedBom.IsDefault,
            updatedBom.Components.Select(c => new BomComponentDto(c.Id, c.ComponentStockItemId,
                c.ComponentStockItem?.Name ?? "", c.Unit?.Symbol, c.Quantity, c.Notes)).ToList());
    }
}
