/*
 * Deletes a single stock item group through a MediatR command, validator and handler. The handler
 * finds the group by its id within the requesting company and throws NotFoundException when it is
 * absent. It throws ConflictException if any stock item still carries that group id, and only then
 * removes and saves the group.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Commands;

// Item master -> delete a stock item group.
// Only allowed when no stock item is still assigned to the group - reassign those items first.
public record DeleteStockItemGroupCommand(Guid CompanyId, Guid ItemGroupId) : IRequest, ICompanyScopedRequest;

public class DeleteStockItemGroupCommandValidator : AbstractValidator<DeleteStockItemGroupCommand>
{
    public DeleteStockItemGroupCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.ItemGroupId).NotEmpty();
    }
}

public class DeleteStockItemGroupCommandHandler : IRequestHandler<DeleteStockItemGroupCommand>
{
    private readonly IApplicationDbContext _db;

    public DeleteStockItemGroupCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task Handle(DeleteStockItemGroupCommand request, CancellationToken cancellationToken)
    {
        var group = await _db.StockItemGroups
            .FirstOrDefaultAsync(g => g.Id == request.ItemGroupId && g.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(StockItemGroup), request.ItemGroupId);

        // The check comes before Remove, so a rejected request leaves nothing pending. One
        // assigned item is enough to block deletion.
        if (await _db.StockItems.AnyAsync(s => s.ItemGroupId == request.ItemGroupId, cancellationToken))
            throw new ConflictException("This item group is used by one or more stock items and cannot be deleted. Deactivate it instead.");

        _db.StockItemGroups.Remove(group);
        await _db.SaveChangesAsync(cancellationToken);
    }
}
