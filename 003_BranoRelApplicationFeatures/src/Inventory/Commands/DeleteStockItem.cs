/*
 * Permanently removes stock items, either one at a time or as a batch, each through a MediatR
 * command, a FluentValidation validator and a handler. Each handler loads items by id and company
 * id together, so an item belonging to another company throws NotFoundException just like a
 * missing one. It then throws ConflictException if any voucher item line references an item.
 * Removals are written with one SaveChangesAsync call only after every check passes, so a rejected
 * request changes nothing.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Commands;

// Item master -> delete a stock item for good.
// Only allowed when no voucher line references the item - deactivate it instead.
public record DeleteStockItemCommand(Guid CompanyId, Guid StockItemId) : IRequest, ICompanyScopedRequest;

/// <summary>
/// NotEmpty on a Guid rejects Guid.Empty, so an unset id fails validation before reaching the
/// handler.
/// </summary>
public class DeleteStockItemCommandValidator : AbstractValidator<DeleteStockItemCommand>
{
    public DeleteStockItemCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.StockItemId).NotEmpty();
    }
}

public class DeleteStockItemCommandHandler : IRequestHandler<DeleteStockItemCommand>
{
    private readonly IApplicationDbContext _db;

    public DeleteStockItemCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task Handle(DeleteStockItemCommand request, CancellationToken cancellationToken)
    {
        var item = await _db.StockItems
            .FirstOrDefaultAsync(s => s.Id == request.StockItemId && s.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(StockItem), request.StockItemId);

        // This runs before Remove, so a conflict leaves nothing pending in the context. A single
        // voucher line is enough to block the delete.
        if (await _db.VoucherItemLines.AnyAsync(l => l.StockItemId == request.StockItemId, cancellationToken))
            throw new ConflictException("This item has vouchers posted against it and cannot be deleted. Deactivate it instead.");

        _db.StockItems.Remove(item);
        await _db.SaveChangesAsync(cancellationToken);
    }
}

// Delete several stock items in one go. Atomic: if any selected item has
// vouchers posted against it, nothing from the batch is deleted.
public record DeleteStockItemsCommand(Guid CompanyId, IReadOnlyList<Guid> StockItemIds) : IRequest<int>, ICompanyScopedRequest;

public class DeleteStockItemsCommandValidator : AbstractValidator<DeleteStockItemsCommand>
{
    public DeleteStockItemsCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // An empty list fails with the select message. The 2000 cap bounds the id list that the
        // handler later passes into its Contains filters.
        RuleFor(x => x.StockItemIds).NotEmpty().WithMessage("Select the items to delete.").Must(ids => ids.Count <= 2000).WithMessage("Delete at most 2000 items at a time.");
    }
}

public class DeleteStockItemsCommandHandler : IRequestHandler<DeleteStockItemsCommand, int>
{
    private readonly IApplicationDbContext _db;

    public DeleteStockItemsCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<int> Handle(DeleteStockItemsCommand request, CancellationToken cancellationToken)
    {
        // Empty Guids are dropped and duplicates merged before any counting, so [A, A, Guid.Empty,
        // B] becomes [A, B] and two rows are expected. If every id was empty, nothing is loaded or
        // removed and the handler returns 0.
        var ids = request.StockItemIds.Where(id => id != Guid.Empty).Distinct().ToList();

        var items = await _db.StockItems.Where(s => s.CompanyId == request.CompanyId && ids.Contains(s.Id)).ToListAsync(cancellationToken);
        // A shortfall means some id is missing or belongs to another company. The message lists at
        // most five of the unmatched ids.
        if (items.Count != ids.Count)
            throw new NotFoundException(nameof(StockItem), string.Join(", ", ids.Except(items.Select(i => i.Id)).Take(5)));

        // One query returns the distinct referenced ids for the whole batch, rather than one
        // lookup per item.
        var usedIds = await _db.VoucherItemLines.Where(l => ids.Contains(l.StockItemId)).Select(l => l.StockItemId).Distinct().ToListAsync(cancellationToken);
        if (usedIds.Count > 0)
        {
            var usedNames = items.Where(i => usedIds.Contains(i.Id)).Select(i => i.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            // Names are sorted ignoring case and capped at ten. With 13 blocked items, the text
            // shows ten names and then "and 3 more".
            var namesText = string.Join(", ", usedNames.Take(10)) + (usedNames.Count > 10 ? $" and {usedNames.Count - 10} more" : "");
            throw new ConflictException($"Nothing was deleted: {usedNames.Count} of the selected items have vouchers posted against them - unselect them and delete again " +
                                        $"(or deactivate them instead): {namesText}.");
        }

        foreach (var item in items)
        {
            _db.StockItems.Remove(item);
        }

        // All removals are committed together, and this is reached only when every id was found
        // and none is referenced.
        await _db.SaveChangesAsync(cancellationToken);
        // This equals the number of distinct non-empty ids supplied.
        return items.Count;
    }
}
