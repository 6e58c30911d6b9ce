/*
 * Deletes a single ledger of a company. It refuses with a conflict if any voucher line references
 * the ledger, which tells the caller to deactivate the ledger instead.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Ledgers.Commands;

public record DeleteLedgerCommand(Guid CompanyId, Guid LedgerId) : IRequest, ICompanyScopedRequest;

public class DeleteLedgerCommandValidator : AbstractValidator<DeleteLedgerCommand>
{
    public DeleteLedgerCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.LedgerId).NotEmpty();
    }
}

public class DeleteLedgerCommandHandler : IRequestHandler<DeleteLedgerCommand>
{
    private readonly IApplicationDbContext _db;

    public DeleteLedgerCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task Handle(DeleteLedgerCommand request, CancellationToken cancellationToken)
    {
        // The lookup is scoped to the company, so a ledger id from another company produces
        // NotFound rather than a delete.
        var ledger = await _db.Ledgers
            .FirstOrDefaultAsync(l => l.Id == request.LedgerId && l.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Ledger), request.LedgerId);

        // One voucher line referencing the ledger is enough to block the delete. The check filters
        // on LedgerId alone.
        var hasVouchers = await _db.VoucherLines
            .AnyAsync(l => l.LedgerId == request.LedgerId, cancellationToken);

        if (hasVouchers)
            throw new ConflictException("This ledger has vouchers posted against it and cannot be deleted. Deactivate it instead.");

        // The ledger is removed only after both checks pass, and it is committed by the single
        // save that follows.
        _db.Ledgers.Remove(ledger);
        await _db.SaveChangesAsync(cancellationToken);
    }
}
