/*
 * Validates and applies an edit to one company's salesman, returning the updated DTO. The handler
 * finds the salesman by id within the company or throws NotFound. It rejects the new name if
 * another salesman in the same company already has it, ignoring case. It then updates the details
 * and sets the active flag, and saves once so both changes persist together.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Salesmen.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Salesmen.Commands;

public record UpdateSalesmanCommand(
    Guid CompanyId,
    Guid SalesmanId,
    string Name,
    string? Code,
    string? PhoneNumber,
    string? Email,
    bool IsActive) : IRequest<SalesmanDto>, ICompanyScopedRequest;

public class UpdateSalesmanCommandValidator : AbstractValidator<UpdateSalesmanCommand>
{
    public UpdateSalesmanCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.SalesmanId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
    }
}

public class UpdateSalesmanCommandHandler : IRequestHandler<UpdateSalesmanCommand, SalesmanDto>
{
    private readonly IApplicationDbContext _db;

    public UpdateSalesmanCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<SalesmanDto> Handle(UpdateSalesmanCommand request, CancellationToken cancellationToken)
    {
        if (await _db.Salesmen.FirstOrDefaultAsync(s => s.Id == request.SalesmanId && s.CompanyId == request.CompanyId, cancellationToken)
            is not { } salesman)
            throw new NotFoundException(nameof(Salesman), request.SalesmanId);

        // Exclude self so updating without renaming doesn't throw false conflict.
        bool nameConflict = await _db.Salesmen.AnyAsync(
            s => s.Id != request.SalesmanId && s.CompanyId == request.CompanyId && s.Name.ToLower() == request.Name.ToLower(),
            cancellationToken);
        // Because names are compared lowercased, renaming "Ann" to "ANN" on the same record
        // passes, while matching another record's "ann" fails.
        if (nameConflict)
            throw new ConflictException($"A salesman named '{request.Name}' already exists.");

        salesman.Update(request.Name, request.Code, request.PhoneNumber, request.Email);
        // IsActive is applied on every update, so sending false deactivates the salesman and true
        // reactivates one deactivated by the delete handler.
        if (request.IsActive) salesman.Activate(); else salesman.Deactivate();

        await _db.SaveChangesAsync(cancellationToken);
        return new SalesmanDto(salesman.Id, salesman.Name, salesman.Code, salesman.PhoneNumber, salesman.Email, salesman.IsActive);
    }
}
