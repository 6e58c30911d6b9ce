/*
 * Deletes a batch of a company's ledgers on an all-or-nothing basis. The validator requires a
 * non-empty list of at most 2000 ids. The handler cleans the ids and loads the matching ledgers.
 * It fails if any id is not found for the company, or if any of the ledgers has voucher lines.
 * Otherwise it removes them all in one save and returns how many it deleted.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Ledgers.Commands;

public record DeleteLedgersCommand(Guid CompanyId, IReadOnlyList<Guid> LedgerIds) : IRequest<int>, ICompanyScopedRequest;

public class DeleteLedgersCommandValidator : AbstractValidator<DeleteLedgersCommand>
{
    public DeleteLedgersCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.LedgerIds)
            .NotEmpty().WithMessage("Select the ledgers to delete.")
            .Must(ids => ids.Count <= 2000).WithMessage("Delete at most 2000 ledgers at a time.");
    }
}

public class DeleteLedgersCommandHandler : IRequestHandler<DeleteLedgersCommand, int>
{
    private readonly IApplicationDbContext _db;

    public DeleteLedgersCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<int> Handle(DeleteLedgersCommand request, CancellationToken cancellationToken)
    {
        var ids = request.LedgerIds.Where(id => id != Guid.Empty).Distinct().ToList();

        // Every selected ledger must belong to this company; they're deleted (or not) atomically.
        var ledgers = await _db.Ledgers
            .Where(l => l.CompanyId == request.CompanyId && ids.Contains(l.Id))
            .ToListAsync(cancellationToken);

        if (ledgers.Count != ids.Count)
        {
            // At most five missing ids are named in the exception, however many are missing.
            var missingIds = ids.Except(ledgers.Select(l => l.Id)).Take(5);
            throw new NotFoundException(nameof(Ledger), string.Join(", ", missingIds));
        }

        // Find which of the selected ledgers are already used in vouchers; any such ledger
        // blocks the whole deletion.
        var usedIds = await _db.VoucherLines
            .Where(l => ids.Contains(l.LedgerId))
            .Select(l => l.LedgerId)
            .Distinct()
            .ToListAsync(cancellationToken);

        if (usedIds.Count > 0)
        {
            // The names of the blocking ledgers are sorted without regard to case, so the message
            // lists them in a stable alphabetical order.
            var usedNames = ledgers
                .Where(l => usedIds.Contains(l.Id))
                .Select(l => l.Name)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // For example, 13 blocking ledgers list the first 10 names followed by " and 3 more".
            var joined = string.Join(", ", usedNames.Take(10)) + (usedNames.Count > 10 ? $" and {usedNames.Count - 10} more" : "");
            throw new ConflictException($"Nothing was deleted: {usedNames.Count} of the selected ledgers have vouchers posted against them - unselect them and delete again " +
                                        $"(or deactivate them instead): {joined}.");
        }

        foreach (var ledger in ledgers)
            _db.Ledgers.Remove(ledger);

        // One SaveChangesAsync call commits every removal together.
        await _db.SaveChangesAsync(cancellationToken);
        return ledgers.Count;
    }
}
