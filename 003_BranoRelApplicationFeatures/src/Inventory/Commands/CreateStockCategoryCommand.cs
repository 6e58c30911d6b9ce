/*
 * Creates a stock category for one company through a MediatR command. The validator checks the
 * company id and the name length, and checks that any given code is a 1 to 3 digit number. The
 * handler then rejects a duplicate name, settles and normalizes the code, and rejects a code that
 * is already taken. It also resolves the optional parent within the same company, saves the
 * category and returns a DTO that carries the parent's name.
 */
using FluentValidation;
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Common;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Commands;

public record CreateStockCategoryCommand(
    Guid CompanyId,
    string Name,
    string? Code = null,
    Guid? ParentCategoryId = null,
    string? ProductType = null
) : IRequest<StockCategoryDto>, ICompanyScopedRequest;

public class CreateStockCategoryCommandValidator : AbstractValidator<CreateStockCategoryCommand>
{
    public CreateStockCategoryCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(150);
        // A blank code passes because the handler generates one. "15" passes and is later stored
        // as "015", while "1000" or "abc" fail here.
        RuleFor(x => x.Code).Must(c => string.IsNullOrWhiteSpace(c) || MasterCodes.NumberOf(c) != null).WithMessage(MasterCodes.InvalidMessage);
    }
}

public class CreateStockCategoryCommandHandler : IRequestHandler<CreateStockCategoryCommand, StockCategoryDto>
{
    private readonly IApplicationDbContext _db;

    public CreateStockCategoryCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<StockCategoryDto> Handle(CreateStockCategoryCommand request, CancellationToken cancellationToken)
    {
        // Both sides are lowercased, so "Steel" and "steel" count as the same name within one
        // company.
        var nameExists = await _db.StockCategories.AnyAsync(
            c => c.CompanyId == request.CompanyId && c.Name.ToLower() == request.Name.ToLower(),
            cancellationToken);

        if (nameExists)
            throw new ConflictException($"A stock category named '{request.Name}' already exists.");

        // Without a code, the next free one is given.
        var code = MasterCodes.Normalize(request.Code) ?? await MasterCodes.NextCategoryCodeAsync(_db, request.CompanyId, cancellationToken);

        // The check compares numbers rather than text, so an existing "15" blocks a new "015".
        // Null excludes no existing category.
        if (await MasterCodes.CategoryCodeTakenAsync(_db, request.CompanyId, code, null, cancellationToken))
            throw new ConflictException($"The code '{code}' is already used by another stock category.");

        string? parentCategoryName = null;
        if (request.ParentCategoryId.HasValue)
        {
            var pcId = request.ParentCategoryId.Value;
            // The parent is looked up only within the request's company, so a parent from another
            // company is reported as not found.
            var parent = await _db.StockCategories
                .FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId && c.Id == pcId, cancellationToken);
            if (parent is null) throw new NotFoundException(nameof(StockCategory), pcId);
            // The parent's name is kept for the returned DTO, so the result needs no second query.
            parentCategoryName = parent.Name;
        }

        var category = new StockCategory(
            request.CompanyId, request.Name, code,
            request.ParentCategoryId, request.ProductType);

        _db.StockCategories.Add(category);
        await _db.SaveChangesAsync(cancellationToken);

        // The parent name stays null when no parent was given.
        return new StockCategoryDto(
            category.Id, category.Name, category.Code,
            category.ParentCategoryId, parentCategoryName,
            category.ProductType, category.IsActive);
    }
}
