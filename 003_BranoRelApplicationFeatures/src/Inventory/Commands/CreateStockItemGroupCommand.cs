/*
 * Creates a stock item group for a company: the validator checks the command's shape, and the
 * handler enforces company-wide rules before saving. The handler rejects a duplicate name,
 * resolves and checks a code, and confirms the parent belongs to the same company. It then inserts
 * the group and returns a DTO carrying the parent's name. Each check throws before the group is
 * added, so a failed request writes nothing.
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

/// <summary>Command to create a new stock item group (e.g. "Electronics > phones > smartphones").</summary>
/// <param name="CompanyId">The company the group will belong to.</param>
/// <param name="Name">The group name.</param>
/// <param name="ParentGroupId">Optional parent group ID for hierarchy.</param>
/// <param name="Code">Optional 3-digit code; auto-generates when omitted.</param>
public record CreateStockItemGroupCommand(
    Guid CompanyId,
    string Name,
    Guid? ParentGroupId = null,
    string? Code = null
) : IRequest<StockItemGroupDto>, ICompanyScopedRequest;

/// <summary>Validates a CreateStockItemGroupCommand.</summary>
public class CreateStockItemGroupCommandValidator : AbstractValidator<CreateStockItemGroupCommand>
{
    public CreateStockItemGroupCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, so a default company id fails validation.
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(100);
        RuleFor(x => x.Code).Must(MasterCodes.IsValidOrBlank)
            .WithMessage("The code must be a number of 1 to 3 digits (001 to 999).");
    }
}

/// <summary>Creates a new stock item group, optionally under a parent group, with an auto-generated 3-digit code when none is supplied.</summary>
public class CreateStockItemGroupCommandHandler : IRequestHandler<CreateStockItemGroupCommand, StockItemGroupDto>
{
    private readonly IApplicationDbContext _db;

    public CreateStockItemGroupCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<StockItemGroupDto> Handle(CreateStockItemGroupCommand request, CancellationToken cancellationToken)
    {
        // Both sides are lowercased, so names differing only in case, such as "Phones" and
        // "phones", count as duplicates; groups in other companies are not compared.
        var exists = await _db.StockItemGroups
            .AnyAsync(g => g.CompanyId == request.CompanyId && g.Name.ToLower() == request.Name.ToLower(), cancellationToken);

        if (exists)
            throw new ConflictException($"An item group named '{request.Name}' already exists.");

        // A code is generated only when normalizing the supplied code yields null; otherwise the
        // normalized supplied code is used.
        var code = MasterCodes.Normalize(request.Code)
            ?? await MasterCodes.NextItemGroupCodeAsync(_db, request.CompanyId, cancellationToken);

        // Generated codes are checked as well; no id is excluded because the new group has no row
        // yet.
        if (await MasterCodes.ItemGroupCodeTakenAsync(_db, request.CompanyId, code, exceptId: null, cancellationToken))
            throw new ConflictException($"The code '{code}' is already used by another item group.");

        string? parentGroupName = null;
        if (request.ParentGroupId.HasValue)
        {
            var pgId = request.ParentGroupId.Value;
            // The lookup is filtered by company, so a parent id belonging to another company
            // yields NotFoundException rather than a cross-company link.
            var parent = await _db.StockItemGroups
                .FirstOrDefaultAsync(g => g.CompanyId == request.CompanyId && g.Id == pgId, cancellationToken);

            if (parent is null)
                throw new NotFoundException(nameof(StockItemGroup), pgId);

            parentGroupName = parent.Name;
        }

        var group = new StockItemGroup(request.CompanyId, request.Name, request.ParentGroupId, code);
        _db.StockItemGroups.Add(group);

        await _db.SaveChangesAsync(cancellationToken);

        return new StockItemGroupDto(group.Id, group.Name, group.IsActive, group.ParentGroupId, parentGroupName, group.Code);
    }
}
