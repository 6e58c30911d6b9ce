/*
 * Creates a cost centre for a company and returns it as a DTO with its category name and parent
 * name filled in. The category and the optional parent are each loaded with a company filter, so
 * an id from another company fails as not found. A case-insensitive name check runs next, and only
 * after it passes is the entity added and saved.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.CostCentres.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.CostCentres.Commands;

public class CreateCostCentreCommandHandler : IRequestHandler<CreateCostCentreCommand, CostCentreDto>
{
    private readonly IApplicationDbContext _db;
    public CreateCostCentreCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<CostCentreDto> Handle(CreateCostCentreCommand request, CancellationToken cancellationToken)
    {
        var category = await _db.CostCategories
                            .FirstOrDefaultAsync(c => c.Id == request.CostCategoryId && c.CompanyId == request.CompanyId, cancellationToken)
                       ?? throw new NotFoundException(nameof(CostCategory), request.CostCategoryId);

        // Stays null when no parent id is given, so the returned DTO's parent name is null as
        // well.
        CostCentre? parent = null;
        if (request.ParentCostCentreId is { } parentId)
        {
            parent = await _db.CostCentres
                         .FirstOrDefaultAsync(c => c.Id == parentId && c.CompanyId == request.CompanyId, cancellationToken)
                     ?? throw new NotFoundException(nameof(CostCentre), parentId);
        }

        // Names are unique across the whole company, not per parent, so a new 'Sales' conflicts
        // with an existing 'SALES' under any parent.
        var exists = await _db.CostCentres.AnyAsync(c =>
                         c.CompanyId == request.CompanyId && c.Name.ToLower() == request.Name.ToLower(), cancellationToken);
        if (exists)
            throw new ConflictException($"A cost centre named '{request.Name}' already exists.");

        var centre = new CostCentre(request.CompanyId, request.Name, request.CostCategoryId, request.ParentCostCentreId);
        _db.CostCentres.Add(centre);
        await _db.SaveChangesAsync(cancellationToken);

        return new CostCentreDto(centre.Id, centre.Name, centre.CostCategoryId, category.Name,
            centre.ParentCostCentreId, parent?.Name);
    }
}
