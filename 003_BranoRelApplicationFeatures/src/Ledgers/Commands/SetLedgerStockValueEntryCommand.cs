/*
 * Records or replaces the manually entered stock value of one ledger on one date. The validator
 * requires both ids, a non-negative value and a narration of at most 500 characters. The handler
 * loads the ledger within the company and confirms that StockBasisResolver lists it as a stock
 * ledger. It then updates the entry for the same ledger and date, or adds a new one, and saves. It
 * returns a DTO built from the saved entity.
 */
using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace BranoRel.Application.Features.Ledgers.Commands
{
    /// <summary>
    /// Sets the manually entered stock value of a stock-in-hand ledger as at a date - an
    /// upsert on (LedgerId, AsOfDate).
    /// </summary>
    public record SetLedgerStockValueEntryCommand(
        Guid CompanyId,
        Guid LedgerId,
        DateOnly AsOfDate,
        decimal Value,
        string? Narration = null) : IRequest<LedgerStockValueEntryDto>, ICompanyScopedRequest;

    public class SetLedgerStockValueEntryCommandValidator : AbstractValidator<SetLedgerStockValueEntryCommand>
    {
        public SetLedgerStockValueEntryCommandValidator()
        {
            RuleFor(x => x.CompanyId).NotEmpty();
            RuleFor(x => x.LedgerId).NotEmpty();
            // Zero is accepted as a stock value; negatives are rejected.
            RuleFor(x => x.Value).GreaterThanOrEqualTo(0);
            RuleFor(x => x.Narration).MaximumLength(500);
        }
    }

    public class SetLedgerStockValueEntryCommandHandler : IRequestHandler<SetLedgerStockValueEntryCommand, LedgerStockValueEntryDto>
    {
        private readonly IApplicationDbContext _db;
        public SetLedgerStockValueEntryCommandHandler(IApplicationDbContext db)
        {
            _db = db;
        }

        public async Task<LedgerStockValueEntryDto> Handle(SetLedgerStockValueEntryCommand request, CancellationToken cancellationToken)
        {
            // Matching on CompanyId as well means a ledger belonging to another company is
            // reported as not found.
            var ledger = await _db.Ledgers.AsNoTracking()
                .FirstOrDefaultAsync(l => l.Id == request.LedgerId && l.CompanyId == request.CompanyId, cancellationToken)
                ?? throw new NotFoundException(nameof(Ledger), request.LedgerId);

            // Only ledgers that the resolver returns for this company may hold a manual value; any
            // other ledger raises a validation error instead of creating an entry.
            var stockLedgerIds = await StockBasisResolver.GetStockLedgerIdsAsync(_db, request.CompanyId, cancellationToken);
            if (!stockLedgerIds.Contains(ledger.Id))
                throw new FluentValidation.ValidationException(
                    "A manual stock value can only be entered for a ledger filed under the Stock-in-Hand account group.");

            // This query is tracked, unlike the ledger lookup, so the change made by Update below
            // is written by SaveChangesAsync. Omitting CompanyId here relies on the ledger already
            // being confirmed as the company's own.
            var existing = await _db.LedgerStockValueEntries.FirstOrDefaultAsync(e =>
                e.LedgerId == request.LedgerId && e.AsOfDate == request.AsOfDate, cancellationToken);

            if (existing is not null)
            {
                existing.Update(request.Value, request.Narration);
            }
            else
            {
                existing = new LedgerStockValueEntry(
                    request.CompanyId, request.LedgerId, request.AsOfDate, request.Value, request.Narration);
                _db.LedgerStockValueEntries.Add(existing);
            }

            // One save covers either branch, the update or the insert.
            await _db.SaveChangesAsync(cancellationToken);

            // Built from the entity after saving, so the values returned are those that were
            // persisted.
            return new LedgerStockValueEntryDto(
                existing.Id, existing.CompanyId, existing.LedgerId, existing.AsOfDate,
                existing.Value, existing.Narration);
        }
    }
}
