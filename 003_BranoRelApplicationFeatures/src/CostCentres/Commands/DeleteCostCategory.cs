/*
 * Deletes a company's cost category. The validator rejects empty ids, and the handler refuses the
 * removal while any cost centre still points at the category.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.CostCentres.Commands;

public record DeleteCostCategoryCommand(Guid CompanyId, Guid CostCategoryId)
    : IRequest, ICompanyScopedRequest;

public class DeleteCostCategoryCommandValidator : AbstractValidator<DeleteCostCategoryCommand>
{
    public DeleteCostCategoryCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.CostCategoryId).NotEmpty();
    }
}

public class DeleteCostCategoryCommandHandler : IRequestHandler<DeleteCostCategoryCommand>
{
    private readonly IApplicationDbContext _db;
    public DeleteCostCategoryCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task Handle(DeleteCostCategoryCommand request, CancellationToken cancellationToken)
    {
        // Because the query filters on CompanyId as well as Id, a category that belongs to another
        // company is reported as not found and is never deleted.
        var category = await _db.CostCategories
                            .FirstOrDefaultAsync(c => c.Id == request.CostCategoryId && c.CompanyId == request.CompanyId, cancellationToken)
                       ?? throw new NotFoundException(nameof(CostCategory), request.CostCategoryId);

        // This check runs before Remove, so nothing is changed when the conflict is thrown. The
        // query matches on the category id alone.
        var inUse = await _db.CostCentres.AnyAsync(c => c.CostCategoryId == request.CostCategoryId, cancellationToken);
        if (inUse)
            throw new ConflictException("This cost category has cost centres under it and cannot be deleted. Move or delete them first.");

        _db.CostCategories.Remove(category);
        await _db.SaveChangesAsync(cancellationToken);
    }
}
