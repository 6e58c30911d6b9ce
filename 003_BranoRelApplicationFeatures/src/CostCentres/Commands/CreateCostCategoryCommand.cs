/*
 * Creates a cost category for one company. The validator requires a non-empty company id and a
 * name of 1 to 200 characters. The handler rejects a name already used in the same company,
 * ignoring case, then saves the new category and returns its values as a DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.CostCentres.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.CostCentres.Commands;

public record CreateCostCategoryCommand(
    Guid CompanyId,
    string Name,
    bool AllocateRevenueItems,
    bool AllocateNonRevenueItems)
    : IRequest<CostCategoryDto>, ICompanyScopedRequest;

public class CreateCostCategoryCommandValidator : AbstractValidator<CreateCostCategoryCommand>
{
    public CreateCostCategoryCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
    }
}

public class CreateCostCategoryCommandHandler : IRequestHandler<CreateCostCategoryCommand, CostCategoryDto>
{
    private readonly IApplicationDbContext _db;
    public CreateCostCategoryCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<CostCategoryDto> Handle(CreateCostCategoryCommand request, CancellationToken cancellationToken)
    {
        // Both sides are lowercased, so "Rent" and "RENT" collide. The check covers only
        // categories of the same company.
        var nameNormalised = request.Name.ToLower();
        var collision = await _db.CostCategories
            .AnyAsync(c => c.CompanyId == request.CompanyId && c.Name.ToLower() == nameNormalised,
                      cancellationToken);
        // A duplicate stops here, before anything is added or saved.
        if (collision)
            throw new ConflictException($"A cost category named '{request.Name}' already exists.");

        var category = new CostCategory(
            request.CompanyId,
            request.Name,
            request.AllocateRevenueItems,
            request.AllocateNonRevenueItems);

        _db.CostCategories.Add(category);
        await _db.SaveChangesAsync(cancellationToken);

        // The DTO is built from the saved entity's values rather than from the request.
        return new CostCategoryDto(
            category.Id,
            category.Name,
            category.AllocateRevenueItems,
            category.AllocateNonRevenueItems);
    }
}
