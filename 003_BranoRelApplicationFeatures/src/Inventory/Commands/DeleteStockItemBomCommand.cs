using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Commands;

/// <summary>Deletes a bill of material (used for both sales and distribution BOMs). Child lines are cascade-deleted.</summary>
public record DeleteStockItemBomCommand(
    Guid CompanyId,
    Guid BomId
) : IRequest<Unit>, ICompanyScopedRequest;

/// <summary>Removes the BOM; the database cascades the delete to its line entries.</summary>
public class DeleteStockItemBomCommandHandler : IRequestHandler<DeleteStockItemBomCommand, Unit>
{
    private readonly IApplicationDbContext _db;

    public DeleteStockItemBomCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<Unit> Handle(DeleteStockItemBomCommand request, CancellationToken cancellationToken)
    {
        // Filtering by company as well as ID means another company's BOM is reported as not found
        // instead of being deleted.
        var bom = await _db.BillOfMaterials
            .FirstOrDefaultAsync(b => b.CompanyId == request.CompanyId && b.Id == request.BomId, cancellationToken)
            ?? throw new NotFoundException(nameof(BillOfMaterial), request.BomId);

        // Line entries are not loaded or removed here; their deletion relies on the cascade
        // described above.
        _db.BillOfMaterials.Remove(bom);
        await _db.SaveChangesAsync(cancellationToken);

        // Returns MediatR's Unit because the request is declared as IRequest<Unit>.
        return Unit.Value;
    }
}
