/*
 * Edits an existing contact of one company: the validator checks field lengths and email format,
 * and the handler loads the contact, applies the new values through the entity's Update method and
 * saves.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Contacts.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Contacts.Commands;

public record UpdateContactCommand(
    Guid CompanyId,
    Guid ContactId,
    string Name,
    string? PhoneNumber,
    string? Email,
    string? Notes,
    Guid? LinkedLedgerId,
    bool OptInMarketing) : IRequest<ContactDto>, ICompanyScopedRequest;

public class UpdateContactCommandValidator : AbstractValidator<UpdateContactCommand>
{
    public UpdateContactCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.ContactId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.PhoneNumber).MaximumLength(20);
        // The When condition covers both rules in this chain, so a null or blank email skips the
        // length and format checks entirely.
        RuleFor(x => x.Email).MaximumLength(300).EmailAddress().When(x => !string.IsNullOrWhiteSpace(x.Email));
    }
}

public class UpdateContactCommandHandler : IRequestHandler<UpdateContactCommand, ContactDto>
{
    private readonly IApplicationDbContext _db;

    public UpdateContactCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<ContactDto> Handle(UpdateContactCommand request, CancellationToken cancellationToken)
    {
        // Matching on both ids means a contact belonging to another company is reported as not
        // found rather than edited.
        var contact = await _db.Contacts
            .FirstOrDefaultAsync(c => c.Id == request.ContactId && c.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Contact), request.ContactId);

        contact.Update(request.Name, request.PhoneNumber, request.Email, request.Notes, request.LinkedLedgerId, request.OptInMarketing);
        await _db.SaveChangesAsync(cancellationToken);

        // The reply is read back from the entity after saving, so it shows whatever Update stored
        // rather than the raw request values.
        return new ContactDto(contact.Id, contact.Name, contact.PhoneNumber, contact.Email, contact.Notes, contact.LinkedLedgerId, contact.OptInMarketing);
    }
}
