/*
 * Removes or deactivates a salesman of one company. The validator requires both ids to be
 * non-empty. The handler looks the salesman up only within the given company, so an id belonging
 * to another company yields NotFound. It then checks whether any ledger names the salesman as
 * assigned executive. If so, it only deactivates and saves, keeping the row for those links;
 * otherwise it removes the row and saves.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Salesmen.Commands;

public record DeleteSalesmanCommand(Guid CompanyId, Guid SalesmanId) : IRequest, ICompanyScopedRequest;

public class DeleteSalesmanCommandValidator : AbstractValidator<DeleteSalesmanCommand>
{
    public DeleteSalesmanCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.SalesmanId).NotEmpty();
    }
}

public class DeleteSalesmanCommandHandler : IRequestHandler<DeleteSalesmanCommand>
{
    private readonly IApplicationDbContext _db;

    public DeleteSalesmanCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task Handle(DeleteSalesmanCommand request, CancellationToken cancellationToken)
    {
        if (await _db.Salesmen.FirstOrDefaultAsync(s => s.Id == request.SalesmanId && s.CompanyId == request.CompanyId, cancellationToken)
            is not { } salesman)
            throw new NotFoundException(nameof(Salesman), request.SalesmanId);

        // Soft-delete (deactivate) when ledgers are still linked to this salesman.
        bool hasAssignedLedgers = await _db.Ledgers
            .AnyAsync(l => l.AssignedExecutiveId == request.SalesmanId, cancellationToken);

        if (hasAssignedLedgers)
        {
            salesman.Deactivate();
            await _db.SaveChangesAsync(cancellationToken);
        }
        else
        {
            // Reached only when no ledger references this salesman, so removal leaves no ledger
            // pointing at a missing row.
            _db.Salesmen.Remove(salesman);
            await _db.SaveChangesAsync(cancellationToken);
        }
    }
}
