/*
 * Deletes a unit of measure through a MediatR command, validator and handler. The handler looks up
 * the unit by id within the requesting company and throws NotFoundException when it is absent. It
 * throws ConflictException if any stock item references the unit, and otherwise removes and saves
 * it.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Commands;

// Item master -> delete a unit of measure.
// Only allowed when no stock item still uses it as their unit or alternate unit - reassign or deactivate first.
public record DeleteUnitCommand(Guid CompanyId, Guid UnitId) : IRequest, ICompanyScopedRequest;

public class DeleteUnitCommandValidator : AbstractValidator<DeleteUnitCommand>
{
    public DeleteUnitCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.UnitId).NotEmpty();
    }
}

public class DeleteUnitCommandHandler : IRequestHandler<DeleteUnitCommand>
{
    private readonly IApplicationDbContext _db;

    public DeleteUnitCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task Handle(DeleteUnitCommand request, CancellationToken cancellationToken)
    {
        var unit = await _db.Units
            .FirstOrDefaultAsync(u => u.Id == request.UnitId && u.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(UnitOfMeasure), request.UnitId);

        // Either reference blocks the delete: a unit set only as one item's AlternateUnitId, and
        // never as any item's UnitId, still raises ConflictException.
        if (await _db.StockItems.AnyAsync(s => s.UnitId == request.UnitId || s.AlternateUnitId == request.UnitId, cancellationToken))
            throw new ConflictException("This unit is used by one or more stock items and cannot be deleted. Deactivate it instead.");

        _db.Units.Remove(unit);
        await _db.SaveChangesAsync(cancellationToken);
    }
}
