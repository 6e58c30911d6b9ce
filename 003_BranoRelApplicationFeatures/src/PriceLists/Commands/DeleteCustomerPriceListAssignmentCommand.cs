/*
 * Deletes one price-list assignment by id within a company and reports whether a row was removed.
 * The lookup filters on both company and id, so an id from another company returns false just like
 * a missing one. Only a found row leads to a delete and a save.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PriceLists.Commands;

public record DeleteCustomerPriceListAssignmentCommand(
    Guid CompanyId,
    Guid AssignmentId
) : IRequest<bool>, ICompanyScopedRequest;

public class DeleteCustomerPriceListAssignmentCommandHandler : IRequestHandler<DeleteCustomerPriceListAssignmentCommand, bool>
{
    private readonly IApplicationDbContext _context;
    public DeleteCustomerPriceListAssignmentCommandHandler(IApplicationDbContext context) { _context = context; }

    public async Task<bool> Handle(DeleteCustomerPriceListAssignmentCommand command, CancellationToken cancellationToken)
    {
        var assignment = await _context.CustomerPriceListAssignments
            .FirstOrDefaultAsync(a => a.CompanyId == command.CompanyId && a.Id == command.AssignmentId, cancellationToken);
        if (assignment is null) return false;
        _context.CustomerPriceListAssignments.Remove(assignment);
        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
