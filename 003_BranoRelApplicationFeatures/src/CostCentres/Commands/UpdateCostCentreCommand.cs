/*
 * Changes a cost centre's name, cost category and parent within one company. The validator rejects
 * malformed input first. The handler then loads the centre, the category and any parent, scoped to
 * the request's company. It checks that the new parent would not create a cycle and that the name
 * is not used by another centre of the company, ignoring case. Only after every check passes are
 * the changes applied and saved. The returned DTO carries the category and parent names.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.CostCentres.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.CostCentres.Commands;

public record UpdateCostCentreCommand(
    Guid CompanyId,
    Guid CostCentreId,
    string Name,
    Guid CostCategoryId,
    Guid? ParentCostCentreId) : IRequest<CostCentreDto>, ICompanyScopedRequest;

/// <summary>
/// Requires non-empty ids and a non-blank name of at most 200 characters; the parent id is not
/// checked here and may be null.
/// </summary>
public class UpdateCostCentreCommandValidator : AbstractValidator<UpdateCostCentreCommand>
{
    public UpdateCostCentreCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.CostCentreId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.CostCategoryId).NotEmpty();
    }
}

public class UpdateCostCentreCommandHandler : IRequestHandler<UpdateCostCentreCommand, CostCentreDto>
{
    private readonly IApplicationDbContext _db;
    public UpdateCostCentreCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<CostCentreDto> Handle(UpdateCostCentreCommand request, CancellationToken cancellationToken)
    {
        var centre = await _db.CostCentres
            .FirstOrDefaultAsync(c => c.Id == request.CostCentreId && c.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(CostCentre), request.CostCentreId);

        var category = await _db.CostCategories
            .FirstOrDefaultAsync(c => c.Id == request.CostCategoryId && c.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(CostCategory), request.CostCategoryId);

        CostCentre? parent = null;
        if (request.ParentCostCentreId is { } parentId)
        {
            // Direct self-parenting is rejected here; a parent that is a descendant of this centre
            // is rejected by the ancestor walk below.
            if (parentId == request.CostCentreId)
                throw new ConflictException("A cost centre cannot be its own parent.");
            parent = await _db.CostCentres
                .FirstOrDefaultAsync(c => c.Id == parentId && c.CompanyId == request.CompanyId, cancellationToken)
                ?? throw new NotFoundException(nameof(CostCentre), parentId);

            // Ancestors already visited end the walk, so a cycle already stored cannot loop it.
            var ancestorId = parent.ParentCostCentreId;
            var visited = new HashSet<Guid>();
            // Example: moving A under C, where C's parent is B and B's parent is A. The walk reads
            // B, then A, which equals the centre being updated, so the move is refused. An
            // ancestor row that is not found yields null and ends the walk.
            while (ancestorId is { } currentId && visited.Add(currentId))
            {
                if (currentId == request.CostCentreId)
                    throw new ConflictException("A cost centre cannot be placed under one of its own descendants.");
                ancestorId = await _db.CostCentres
                    .Where(c => c.Id == currentId && c.CompanyId == request.CompanyId)
                    .Select(c => c.ParentCostCentreId)
                    .FirstOrDefaultAsync(cancellationToken);
            }
        }

        // Leaving out the centre itself lets it keep its current name. Lowering both sides makes
        // "Sales" and "sales" clash.
        var taken = await _db.CostCentres.AnyAsync(
            c => c.Id != request.CostCentreId && c.CompanyId == request.CompanyId
              && c.Name.ToLower() == request.Name.ToLower(), cancellationToken);
        if (taken) throw new ConflictException($"A cost centre named '{request.Name}' already exists.");

        // These mutations run only after every check has passed, so a request that throws never
        // reaches SaveChangesAsync with a half-applied change.
        centre.Rename(request.Name);
        centre.Reassign(request.CostCategoryId, request.ParentCostCentreId);
        await _db.SaveChangesAsync(cancellationToken);

        return new CostCentreDto(centre.Id, centre.Name, centre.CostCategoryId,
            category.Name, centre.ParentCostCentreId, parent?.Name);
    }
}
