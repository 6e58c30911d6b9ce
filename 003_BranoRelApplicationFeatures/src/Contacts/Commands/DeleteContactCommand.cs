/*
 * Deletes one contact for a company. The validator requires both ids, and the handler looks the
 * contact up, removes it through the context and saves.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Contacts.Commands;

// ── Command ────────────────────────────────────────────────────────────────────
// Removes a single contact. Throws NotFoundException when no contact exists with
// the given id for the caller's company.
public record DeleteContactCommand(
    Guid CompanyId,
    Guid ContactId) : IRequest, ICompanyScopedRequest;

// ── Validator ──────────────────────────────────────────────────────────────────
public class DeleteContactCommandValidator : AbstractValidator<DeleteContactCommand>
{
    public DeleteContactCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // NotEmpty on a Guid rejects Guid.Empty, so an all-zero id fails validation before any
        // query runs.
        RuleFor(x => x.ContactId).NotEmpty();
    }
}

// ── Handler ────────────────────────────────────────────────────────────────────
public class DeleteContactCommandHandler : IRequestHandler<DeleteContactCommand>
{
    private readonly IApplicationDbContext _db;

    public DeleteContactCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task Handle(DeleteContactCommand request, CancellationToken cancellationToken)
    {
        // Matching on both id and company means a contact that exists under another company is
        // treated as missing and raises NotFoundException instead of being deleted.
        var contact = await _db.Contacts
                          .FirstOrDefaultAsync(
                              c => c.Id == request.ContactId && c.CompanyId == request.CompanyId,
                              cancellationToken)
                      ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.Contact), request.ContactId);

        // Remove only marks the entity for deletion; the row is deleted when SaveChangesAsync
        // runs.
        _db.Contacts.Remove(contact);
        await _db.SaveChangesAsync(cancellationToken);
    }
}
