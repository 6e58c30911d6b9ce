/*
 * Deletes a company's cost centre only when it has no child cost centres and no voucher lines
 * posted against it. The validator rejects empty ids. The handler loads the centre within the
 * company, runs the two guards in order, and only then removes the centre and saves.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.CostCentres.Commands;

public record DeleteCostCentreCommand(Guid CompanyId, Guid CostCentreId)
    : IRequest, ICompanyScopedRequest;

public class DeleteCostCentreCommandValidator : AbstractValidator<DeleteCostCentreCommand>
{
    public DeleteCostCentreCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.CostCentreId).NotEmpty();
    }
}

public class DeleteCostCentreCommandHandler : IRequestHandler<DeleteCostCentreCommand>
{
    private readonly IApplicationDbContext _db;
    public DeleteCostCentreCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task Handle(DeleteCostCentreCommand request, CancellationToken cancellationToken)
    {
        var centre = await _db.CostCentres
                         .FirstOrDefaultAsync(c => c.Id == request.CostCentreId && c.CompanyId == request.CompanyId, cancellationToken)
                     ?? throw new NotFoundException(nameof(CostCentre), request.CostCentreId);

        // Children are checked first, so a centre that has both children and vouchers reports the
        // sub-cost-centre conflict.
        var hasChildren = await _db.CostCentres
            .AnyAsync(c => c.ParentCostCentreId == request.CostCentreId, cancellationToken);
        if (hasChildren)
            throw new ConflictException("This cost centre has sub-cost-centres under it and cannot be deleted. Move or delete them first.");

        // Voucher lines are matched by cost centre id only, and a single matching line is enough
        // to block the deletion.
        var usedInVouchers = await _db.VoucherLines.AnyAsync(l => l.CostCentreId == request.CostCentreId, cancellationToken);
        if (usedInVouchers)
            throw new ConflictException("This cost centre has vouchers posted against it and cannot be deleted.");

        _db.CostCentres.Remove(centre);
        await _db.SaveChangesAsync(cancellationToken);
    }
}
