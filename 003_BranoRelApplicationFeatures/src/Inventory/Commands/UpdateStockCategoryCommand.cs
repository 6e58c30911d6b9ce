/*
 * Updates one stock category of a company. The validator checks the command's fields. The handler
 * then loads the category and refuses four cases: a name another category of the company already
 * uses, the category as its own parent, a parent that sits below it, and a code another category
 * holds. Only after all checks pass does it apply the changes and save them in one call.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Common;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Commands;

public record UpdateStockCategoryCommand(
        Guid       CompanyId,
        Guid       StockCategoryId,
        string     Name,
        string?    Code             = null,
        Guid?      ParentCategoryId = null,
        string?    ProductType      = null)
    : IRequest<StockCategoryDto>, ICompanyScopedRequest;

public class UpdateStockCategoryCommandValidator : AbstractValidator<UpdateStockCategoryCommand>
{
    public UpdateStockCategoryCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.StockCategoryId).NotEmpty();
        // The name must not be empty and may hold at most 150 characters.
        RuleFor(x => x.Name).NotEmpty().MaximumLength(150);
        RuleFor(x => x.Code)
            .Must(MasterCodes.IsValidOrBlank)
            .WithMessage("The code must be a number of 1 to 3 digits (001 to 999).");
    }
}

public class UpdateStockCategoryCommandHandler : IRequestHandler<UpdateStockCategoryCommand, StockCategoryDto>
{
    private readonly IApplicationDbContext _db;

    public UpdateStockCategoryCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<StockCategoryDto> Handle(UpdateStockCategoryCommand request, CancellationToken cancellationToken)
    {
        var category = await _db.StockCategories
            .FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId && c.Id == request.StockCategoryId, cancellationToken);
        if (category is null)
            throw new NotFoundException(nameof(StockCategory), request.StockCategoryId);

        // The category's own row is left out of the check, so renaming it to its current name in a
        // different case passes. Both sides are lowercased, which makes the match
        // case-insensitive.
        var nameTaken = await _db.StockCategories.AnyAsync(
            c => c.CompanyId == request.CompanyId && c.Id != request.StockCategoryId
                 && c.Name.ToLower() == request.Name.ToLower(), cancellationToken);
        if (nameTaken)
            throw new ConflictException($"A stock category named '{request.Name}' already exists.");

        string? parentCategoryName = null;
        if (request.ParentCategoryId is { } pcId)
        {
            // Self-parenting is refused here, and so is a parent that sits below this category.
            if (pcId == request.StockCategoryId)
                throw new ConflictException("A stock category cannot be its own parent.");

            var parent = await _db.StockCategories
                .FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId && c.Id == pcId, cancellationToken)
                ?? throw new NotFoundException(nameof(StockCategory), pcId);
            // The walk starts at the parent's parent and follows parent links upward. For example,
            // if C is the requested parent, C's parent is B and B's parent is this category A, the
            // walk visits B and then A, and throws. The walk ends when a link is null or a row is
            // not found. The seen set ends it on a loop among other categories.
            var ancestorId = parent.ParentCategoryId;
            var seen = new HashSet<Guid>();
            while (ancestorId is { } aId && seen.Add(aId))
            {
                if (aId == request.StockCategoryId)
                    throw new ConflictException("A stock category cannot be moved under one of its own descendants.");
                ancestorId = await _db.StockCategories
                    .Where(c => c.CompanyId == request.CompanyId && c.Id == aId)
                    .Select(c => c.ParentCategoryId)
                    .FirstOrDefaultAsync(cancellationToken);
            }
            parentCategoryName = parent.Name;
        }

        // Without a supplied code the category keeps its existing one; only a
        // category that has none gets the next free code.
        var code      = MasterCodes.Normalize(request.Code)
                        ?? (MasterCodes.NumberOf(category.Code) is { } existingNumber ? MasterCodes.Format(existingNumber) : null)
                        ?? await MasterCodes.NextCategoryCodeAsync(_db, request.CompanyId, cancellationToken);
        // If the code is unchanged, the database lookup is skipped. The lookup leaves this
        // category's own id out.
        var codeTaken = !string.Equals(code, category.Code, StringComparison.Ordinal)
                        && await MasterCodes.CategoryCodeTakenAsync(_db, request.CompanyId, code, category.Id, cancellationToken);
        if (codeTaken)
            throw new ConflictException($"The code '{code}' is already used by another stock category.");

        // Each field is set from the request. An omitted ParentCategoryId or ProductType passes
        // null rather than keeping the current value.
        category.Rename(request.Name);
        category.SetCode(code);
        category.SetProductType(request.ProductType);
        category.MoveUnder(request.ParentCategoryId);

        await _db.SaveChangesAsync(cancellationToken);

        // The parent name is null when no parent was requested.
        return new StockCategoryDto(
            category.Id, category.Name, category.Code, category.ParentCategoryId,
            parentCategoryName, category.ProductType, category.IsActive);
    }
}
