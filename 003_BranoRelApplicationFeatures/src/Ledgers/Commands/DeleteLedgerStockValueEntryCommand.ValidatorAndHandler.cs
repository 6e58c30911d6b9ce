/*
 * Validates and carries out deletion of one ledger stock value entry: the validator requires
 * company, ledger and entry ids, and the handler loads the entry matching all three, removes it
 * and saves, throwing NotFoundException when no row matches.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Ledgers.Commands;

public class DeleteLedgerStockValueEntryCommandValidator
    : AbstractValidator<DeleteLedgerStockValueEntryCommand>
{
    public DeleteLedgerStockValueEntryCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.LedgerId).NotEmpty();
        RuleFor(x => x.EntryId).NotEmpty();
    }
}

public class DeleteLedgerStockValueEntryCommandHandler
    : IRequestHandler<DeleteLedgerStockValueEntryCommand>
{
    private readonly IApplicationDbContext _db;

    public DeleteLedgerStockValueEntryCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task Handle(
        DeleteLedgerStockValueEntryCommand request,
        CancellationToken cancellationToken)
    {
        // Filtering on LedgerId and CompanyId as well as Id means an entry id from another ledger
        // or company reports not found instead of being deleted.
        var entity = await _db.LedgerStockValueEntries
            .FirstOrDefaultAsync(
                e => e.Id == request.EntryId
                     && e.LedgerId == request.LedgerId
                     && e.CompanyId == request.CompanyId,
                cancellationToken)
            ?? throw new NotFoundException("LedgerStockValueEntry", request.EntryId);

        _db.LedgerStockValueEntries.Remove(entity);
        // Remove only marks the entity; the row is deleted when this save commits.
        await _db.SaveChangesAsync(cancellationToken);
    }
}
