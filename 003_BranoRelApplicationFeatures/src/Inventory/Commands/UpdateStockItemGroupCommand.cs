using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Common;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Inventory.Commands;

/// <summary>
/// Edits an item group within one company: its name, code and active flag,
/// and moves it to the root (<see cref="ParentGroupId"/> null) or under
/// another group.
/// </summary>
/// <remarks>
/// No other group in the company may hold the same name, compared
/// case-insensitively via lower-then-compare.
///
/// A blank <see cref="Code"/> keeps the group's current code, or assigns the
/// next free one when it has none.
/// </remarks>
public record UpdateStockItemGroupCommand(
    Guid CompanyId,
    Guid ItemGroupId,
    string Name,
    bool IsActive,
    Guid? ParentGroupId = null,
    string? Code = null) : IRequest<StockItemGroupDto>, ICompanyScopedRequest;

/// <summary>
/// Rejects requests that would fail before the handler reads the database: empty ids, a blank or
/// over-long name, or a code that is neither blank nor a valid number.
/// </summary>
public class UpdateStockItemGroupCommandValidator : AbstractValidator<UpdateStockItemGroupCommand>
{
    public UpdateStockItemGroupCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.ItemGroupId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(100);
        RuleFor(x => x.Code)
            .Must(MasterCodes.IsValidOrBlank)
            .WithMessage("The code must be a number of 1 to 3 digits (001 to 999).");
    }
}

public class UpdateStockItemGroupCommandHandler : IRequestHandler<UpdateStockItemGroupCommand, StockItemGroupDto>
{
    private readonly IApplicationDbContext _db;

    public UpdateStockItemGroupCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<StockItemGroupDto> Handle(UpdateStockItemGroupCommand request, CancellationToken cancellationToken)
    {
        // Filtering by company as well as id means a group from another company is reported as not
        // found, never edited.
        var group = await _db.StockItemGroups
            .FirstOrDefaultAsync(g => g.Id == request.ItemGroupId && g.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(StockItemGroup), request.ItemGroupId);

        // Another group already holds this name.
        var nameTaken = await _db.StockItemGroups.AnyAsync(
            g => g.Id != request.ItemGroupId && g.CompanyId == request.CompanyId
                 && g.Name.ToLower() == request.Name.ToLower(),
            cancellationToken);
        // Names differing only in case count as duplicates, because both sides are lowered before
        // comparing; the group being edited is excluded so it may keep its own name.
        if (nameTaken)
        {
            throw new ConflictException($"An item group named '{request.Name}' already exists.");
        }

        string? parentGroupName = null;
        // The parent must exist in the same company; its name is read here only so the returned
        // DTO can carry it without a second query.
        if (request.ParentGroupId is { } pgId)
        {
            var parent = await _db.StockItemGroups.FirstOrDefaultAsync(
                g => g.CompanyId == request.CompanyId && g.Id == pgId, cancellationToken)
                ?? throw new NotFoundException(nameof(StockItemGroup), pgId);

            parentGroupName = parent.Name;

            // The parent may not be the group itself or any group beneath it.
            var ancestor = parent;
            var seen = new HashSet<Guid>();
            while (ancestor is not null && seen.Add(ancestor.Id))
            {
                if (ancestor.Id == group.Id)
                {
                    throw new ConflictException("An item group cannot be placed under itself or one of its own sub-groups.");
                }

                ancestor = ancestor.ParentGroupId is { } nextId
                    ? await _db.StockItemGroups.FirstOrDefaultAsync(
                        g => g.CompanyId == request.CompanyId && g.Id == nextId, cancellationToken)
                    : null;
            }
        }

        // Blank = keep the current code, or take the next free one if there is none.
        var code = MasterCodes.Normalize(request.Code)
            ?? (MasterCodes.NumberOf(group.Code) is { } currentNumber ? MasterCodes.Format(currentNumber) : null);
        // Reached only when the request gave no code and the group holds none that parses as a
        // number.
        if (code is null)
        {
            code = await MasterCodes.NextItemGroupCodeAsync(_db, request.CompanyId, cancellationToken);
        }

        // A number already held somewhere else.
        if (!string.Equals(code, group.Code, StringComparison.Ordinal)
            && await MasterCodes.ItemGroupCodeTakenAsync(_db, request.CompanyId, code, group.Id, cancellationToken))
        {
            // Only a changed code is checked against other groups, so resaving a group with its
            // current code never conflicts with itself.
            throw new ConflictException($"The code '{code}' is already used by another item group.");
        }

        // All checks run before any change, so a refused request leaves the tracked entity
        // untouched and nothing is saved.
        group.Rename(request.Name);
        group.SetCode(code);
        group.MoveUnder(request.ParentGroupId);

        // The flag is applied on every update, so omitting it is not possible; false always
        // deactivates.
        if (request.IsActive)
        {
            group.Activate();
        }
        else
        {
            group.Deactivate();
        }

        await _db.SaveChangesAsync(cancellationToken);

        return new StockItemGroupDto(group.Id, group.Name, group.IsActive, group.ParentGroupId, parentGroupName, group.Code);
    }
}
