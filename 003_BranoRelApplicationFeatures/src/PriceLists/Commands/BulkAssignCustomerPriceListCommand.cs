/*
 * Replaces price-list assignments for many ledgers in one request and returns how many entries
 * were accepted. The company's matching ledger ids and all its price list ids are loaded once into
 * sets. Each entry is checked against those sets and skipped without error if it fails. An
 * accepted entry deletes its ledger's existing assignments and adds a new one, and one save at the
 * end commits everything.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PriceLists.Dtos;
using BranoRel.Domain.Entities.Inventory;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PriceLists.Commands;

public record BulkAssignCustomerPriceListCommand(
    Guid CompanyId,
    BulkAssignCustomerPriceListRequest Request
) : IRequest<int>, ICompanyScopedRequest;

public class BulkAssignCustomerPriceListCommandHandler : IRequestHandler<BulkAssignCustomerPriceListCommand, int>
{
    private readonly IApplicationDbContext _context;
    public BulkAssignCustomerPriceListCommandHandler(IApplicationDbContext context) { _context = context; }

    public async Task<int> Handle(BulkAssignCustomerPriceListCommand command, CancellationToken cancellationToken)
    {
        // A null list is treated as empty, which returns zero after an empty save.
        var requests = command.Request.Assignments ?? new List<AssignCustomerPriceListRequest>();
        var requestedLedgerIds = requests.Select(r => r.LedgerId).Distinct().ToList();

        var validLedgerIds = await _context.Ledgers
            .Where(l => l.CompanyId == command.CompanyId && requestedLedgerIds.Contains(l.Id))
            .Select(l => l.Id)
            .ToListAsync(cancellationToken);

        var validLedgerIdSet = validLedgerIds.ToHashSet();
        var validPriceListIds = (await _context.PriceLists
            .Where(p => p.CompanyId == command.CompanyId)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken)).ToHashSet();
        var count = 0;
        foreach (var req in requests)
        {
            // An entry is skipped when its ledger id is empty, its slab name is blank, its ledger
            // is not in the company, or it names a price list outside the company.
            if (req.LedgerId == Guid.Empty || string.IsNullOrWhiteSpace(req.SlabName) || !validLedgerIdSet.Contains(req.LedgerId)
                || (req.PriceListId is { } priceListId && !validPriceListIds.Contains(priceListId)))
                continue;
            // This query runs once per accepted entry against the database, and each accepted
            // entry adds to the count even when two entries name the same ledger.
            var existing = await _context.CustomerPriceListAssignments
                .Where(a => a.CompanyId == command.CompanyId && a.LedgerId == req.LedgerId)
                .ToListAsync(cancellationToken);
            _context.CustomerPriceListAssignments.RemoveRange(existing);
            _context.CustomerPriceListAssignments.Add(new CustomerPriceListAssignment(
                command.CompanyId,
                req.LedgerId,
                req.SlabName.Trim(),
                req.StartDate,
                req.EndDate,
                req.PriceListId,
                req.IsActive));
            count++;
        }

        await _context.SaveChangesAsync(cancellationToken);
        return count;
    }
}
