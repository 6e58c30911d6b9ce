/*
 * Validates and handles the command that adds a salesman to a company. The validator requires a
 * non-empty company id and a name of at most 200 characters. The handler rejects a name already
 * used in the same company, ignoring case, with a conflict; otherwise it adds the entity, saves,
 * and maps it to the returned DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Salesmen.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Salesmen.Commands;

public class CreateSalesmanCommandValidator : AbstractValidator<CreateSalesmanCommand>
{
    public CreateSalesmanCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
    }
}

public class CreateSalesmanCommandHandler : IRequestHandler<CreateSalesmanCommand, SalesmanDto>
{
    private readonly IApplicationDbContext _db;

    public CreateSalesmanCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<SalesmanDto> Handle(CreateSalesmanCommand request, CancellationToken cancellationToken)
    {
        // Salesman names must be unique per company.
        var exists = await _db.Salesmen.AnyAsync(
            s => s.CompanyId == request.CompanyId && s.Name.ToLower() == request.Name.ToLower(),
            cancellationToken);
        if (exists)
            throw new ConflictException($"A salesman named '{request.Name}' already exists.");

        var salesman = new Salesman(request.CompanyId, request.Name, request.Code, request.PhoneNumber, request.Email);
        _db.Salesmen.Add(salesman);
        await _db.SaveChangesAsync(cancellationToken);

        // The DTO is built after SaveChangesAsync, so it reflects the saved entity, including its
        // Id and IsActive.
        return new SalesmanDto(salesman.Id, salesman.Name, salesman.Code, salesman.PhoneNumber, salesman.Email, salesman.IsActive);
    }
}
