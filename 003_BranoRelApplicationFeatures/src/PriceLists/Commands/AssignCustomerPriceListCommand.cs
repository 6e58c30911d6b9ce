/*
 * Creates or updates one customer's price-list assignment inside a company and returns it with the
 * ledger's name, GSTIN and phone number and the price list name. The handler first checks that the
 * ledger and any given price list belong to the company. It then loads the assignment by id when
 * one is supplied; otherwise it deletes every existing assignment for that ledger and adds a new
 * one. One save commits the changes before the price list name is read back.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PriceLists.Dtos;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PriceLists.Commands;

public record AssignCustomerPriceListCommand(
    Guid CompanyId,
    Guid? AssignmentId,
    AssignCustomerPriceListRequest Request
) : IRequest<CustomerPriceListAssignmentDto>, ICompanyScopedRequest;

public class AssignCustomerPriceListCommandHandler : IRequestHandler<AssignCustomerPriceListCommand, CustomerPriceListAssignmentDto>
{
    private readonly IApplicationDbContext _context;
    public AssignCustomerPriceListCommandHandler(IApplicationDbContext context) { _context = context; }

    public async Task<CustomerPriceListAssignmentDto> Handle(AssignCustomerPriceListCommand command, CancellationToken cancellationToken)
    {
        var req = command.Request;
        var ledger = await _context.Ledgers
            .FirstOrDefaultAsync(l => l.CompanyId == command.CompanyId && l.Id == req.LedgerId, cancellationToken);
        if (ledger is null) throw new NotFoundException("Ledger", req.LedgerId);
        // A null PriceListId skips this check, so an assignment with no price list is accepted.
        if (req.PriceListId.HasValue && !await _context.PriceLists
                .AnyAsync(p => p.CompanyId == command.CompanyId && p.Id == req.PriceListId.Value, cancellationToken))
            throw new NotFoundException("PriceList", req.PriceListId.Value);

        CustomerPriceListAssignment? assignment = null;
        // Guid.Empty counts as no id, so the create path below runs.
        if (command.AssignmentId.HasValue && command.AssignmentId.Value != Guid.Empty)
        {
            assignment = await _context.CustomerPriceListAssignments
                .Include(a => a.PriceList)
                .Include(a => a.Ledger)
                .FirstOrDefaultAsync(a => a.CompanyId == command.CompanyId && a.Id == command.AssignmentId.Value, cancellationToken);
        }

        // This runs both when no id was given and when the id matched nothing in this company.
        // Deleting the old rows first means this path leaves the ledger with exactly one
        // assignment.
        if (assignment is null)
        {
            var existing = await _context.CustomerPriceListAssignments
                .Where(a => a.CompanyId == command.CompanyId && a.LedgerId == req.LedgerId)
                .ToListAsync(cancellationToken);
            _context.CustomerPriceListAssignments.RemoveRange(existing);
            assignment = new CustomerPriceListAssignment(command.CompanyId, req.LedgerId, req.SlabName, req.StartDate, req.EndDate, req.PriceListId, req.IsActive);
            _context.CustomerPriceListAssignments.Add(assignment);
        }
        else
        {
            assignment.Update(req.SlabName, req.StartDate, req.EndDate, req.IsActive, req.PriceListId);
        }

        // The deletions, the insert or the update are all written by this single save.
        await _context.SaveChangesAsync(cancellationToken);

        // The lookup by id alone is enough because the price list was already checked against the
        // company above.
        string? priceListName = req.PriceListId.HasValue
            ? await _context.PriceLists.Where(p => p.Id == req.PriceListId.Value).Select(p => p.Name).FirstOrDefaultAsync(cancellationToken)
            : null;

        return new CustomerPriceListAssignmentDto(assignment.Id, assignment.CompanyId, assignment.LedgerId,
            ledger.Name, ledger.Gstin, ledger.PhoneNumber, assignment.PriceListId, priceListName,
            assignment.SlabName, assignment.StartDate, assignment.EndDate, assignment.IsActive);
    }
}
