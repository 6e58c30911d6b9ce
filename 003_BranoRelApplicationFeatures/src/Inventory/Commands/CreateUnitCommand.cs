/*
 * Creates a unit of measure for a company: the validator bounds the symbol, name and decimal-place
 * count, and the handler rejects a symbol already used in the company before inserting the unit
 * and returning it as a DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Commands;

/// <summary>Command to create a new unit of measure.</summary>
public record CreateUnitCommand(
    Guid CompanyId,
    string Symbol,
    string Name,
    int DecimalPlaces
) : IRequest<UnitDto>, ICompanyScopedRequest;

/// <summary>Validates a CreateUnitCommand.</summary>
public class CreateUnitCommandValidator : AbstractValidator<CreateUnitCommand>
{
    public CreateUnitCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Symbol).NotEmpty().MaximumLength(20);
        RuleFor(x => x.Name).NotEmpty().MaximumLength(100);
        // Decimal places are limited to 0 through 4; for example 3 passes and 5 fails validation.
        RuleFor(x => x.DecimalPlaces).InclusiveBetween(0, 4);
    }
}

/// <summary>Creates a new unit of measure within a company, rejecting duplicate symbols.</summary>
public class CreateUnitCommandHandler : IRequestHandler<CreateUnitCommand, UnitDto>
{
    private readonly IApplicationDbContext _db;

    public CreateUnitCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<UnitDto> Handle(CreateUnitCommand request, CancellationToken cancellationToken)
    {
        // Lowercasing both sides makes the check case-insensitive, so "KG" conflicts with an
        // existing "kg" in the same company, while other companies' units are ignored.
        var exists = await _db.Units
            .AnyAsync(u => u.CompanyId == request.CompanyId && u.Symbol.ToLower() == request.Symbol.ToLower(), cancellationToken);

        if (exists)
            throw new ConflictException($"A unit with symbol '{request.Symbol}' already exists.");

        // The unit is added only after the duplicate check passes, so a conflict leaves the
        // context unchanged.
        var unit = new UnitOfMeasure(request.CompanyId, request.Symbol, request.Name, request.DecimalPlaces);
        _db.Units.Add(unit);

        await _db.SaveChangesAsync(cancellationToken);

        return new UnitDto(unit.Id, unit.Symbol, unit.Name, unit.DecimalPlaces, unit.IsActive);
    }
}
