using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Inventory.Commands;

/// <summary>
/// Edits an existing unit of measure: symbol, name, decimal places and its
/// active flag, within one company.
/// </summary>
/// <remarks>
/// The commit goes through <see cref="UnitOfMeasure.Rename"/> and toggles the
/// active flag with <see cref="UnitOfMeasure.Activate"/> /
/// <see cref="UnitOfMeasure.Deactivate"/>.
///
/// Two units in a company can not share a symbol. The check excludes the unit
/// being edited, so keeping its own symbol is still allowed.
/// </remarks>
public record UpdateUnitCommand(
    Guid CompanyId,
    Guid UnitId,
    string Symbol,
    string Name,
    int DecimalPlaces,
    bool IsActive) : IRequest<UnitDto>, ICompanyScopedRequest;

/// <summary>
/// Decimal places are limited to 0 through 4; symbol and name must be non-empty, at most 20 and 100
/// characters.
/// </summary>
public class UpdateUnitCommandValidator : AbstractValidator<UpdateUnitCommand>
{
    public UpdateUnitCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.UnitId).NotEmpty();
        RuleFor(x => x.Symbol).NotEmpty().MaximumLength(20);
        RuleFor(x => x.Name).NotEmpty().MaximumLength(100);
        RuleFor(x => x.DecimalPlaces).InclusiveBetween(0, 4);
    }
}

public class UpdateUnitCommandHandler : IRequestHandler<UpdateUnitCommand, UnitDto>
{
    private readonly IApplicationDbContext _db;

    public UpdateUnitCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<UnitDto> Handle(UpdateUnitCommand request, CancellationToken cancellationToken)
    {
        // The company filter makes a unit of another company look missing rather than editable.
        var unit = await _db.Units
            .FirstOrDefaultAsync(u => u.Id == request.UnitId && u.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(UnitOfMeasure), request.UnitId);

        // Symbols compare case-insensitively, so "kg" and "KG" clash; excluding this unit lets it
        // keep or recase its own symbol.
        var symbolTaken = await _db.Units.AnyAsync(
            u => u.Id != request.UnitId && u.CompanyId == request.CompanyId
                 && u.Symbol.ToLower() == request.Symbol.ToLower(),
            cancellationToken);
        if (symbolTaken)
        {
            throw new ConflictException($"A unit with symbol '{request.Symbol}' already exists.");
        }

        // Symbol, name and decimals are set together, only after the duplicate check has passed.
        unit.Rename(request.Symbol, request.Name, request.DecimalPlaces);

        if (request.IsActive)
        {
            unit.Activate();
        }
        else
        {
            unit.Deactivate();
        }

        // Nothing is written when the unit is missing or the symbol is taken, because both throw
        // before this save.
        await _db.SaveChangesAsync(cancellationToken);

        return new UnitDto(unit.Id, unit.Symbol, unit.Name, unit.DecimalPlaces, unit.IsActive);
    }
}
