/*
 * Renames a company's cost category, sets its two allocation flags and returns the saved state as
 * a DTO. The validator requires both ids and a name of 1 to 200 characters. The handler loads the
 * category within the company and checks the new name against the company's other categories. It
 * then applies both changes and saves once.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.CostCentres.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.CostCentres.Commands;

public record UpdateCostCategoryCommand(
    Guid CompanyId,
    Guid CostCategoryId,
    string Name,
    bool AllocateRevenueItems,
    bool AllocateNonRevenueItems) : IRequest<CostCategoryDto>, ICompanyScopedRequest;

public class UpdateCostCategoryCommandValidator : AbstractValidator<UpdateCostCategoryCommand>
{
    public UpdateCostCategoryCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.CostCategoryId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
    }
}

public class UpdateCostCategoryCommandHandler : IRequestHandler<UpdateCostCategoryCommand, CostCategoryDto>
{
    private readonly IApplicationDbContext _db;
    public UpdateCostCategoryCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<CostCategoryDto> Handle(UpdateCostCategoryCommand request, CancellationToken cancellationToken)
    {
        var category = await _db.CostCategories
                            .FirstOrDefaultAsync(c => c.Id == request.CostCategoryId && c.CompanyId == request.CompanyId, cancellationToken)
                       ?? throw new NotFoundException(nameof(CostCategory), request.CostCategoryId);

        // Excluding the category's own id lets a rename that only changes case, such as 'admin' to
        // 'Admin', pass instead of conflicting with itself.
        var duplicate = await _db.CostCategories.AnyAsync(c =>
                            c.Id != request.CostCategoryId &&
                            c.CompanyId == request.CompanyId &&
                            c.Name.ToLower() == request.Name.ToLower(), cancellationToken);
        if (duplicate)
            throw new ConflictException($"A cost category named '{request.Name}' already exists.");

        category.Rename(request.Name);
        category.ConfigureAllocation(request.AllocateRevenueItems, request.AllocateNonRevenueItems);
        await _db.SaveChangesAsync(cancellationToken);

        // The DTO is built from the entity after Rename and ConfigureAllocation, not from the
        // request, so it shows whatever values those methods stored.
        return new CostCategoryDto(category.Id, category.Name, category.AllocateRevenueItems, category.AllocateNonRevenueItems);
    }
}
