/*
 * Defines a request to add a contact for a company, the rules its input must pass, and the handler
 * that stores it. The handler builds a Contact entity from the same fields the validator checked,
 * adds it to the context, saves, and maps the stored entity to a ContactDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Contacts.Dtos;
using BranoRel.Domain.Entities.Accounting;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Contacts.Commands;

// ── Command ────────────────────────────────────────────────────────────────────
public record CreateContactCommand(
    Guid    CompanyId,
    string  Name,
    string? PhoneNumber,
    string? Email,
    string? Notes,
    Guid?   LinkedLedgerId,
    bool    OptInMarketing) : IRequest<ContactDto>, ICompanyScopedRequest;

// ── Validator ──────────────────────────────────────────────────────────────────
public class CreateContactCommandValidator : AbstractValidator<CreateContactCommand>
{
    public CreateContactCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // NotEmpty also rejects names that are only whitespace, and the limit counts characters,
        // so a 201-character name fails.
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        // A null phone number passes, because FluentValidation length rules skip null values; only
        // strings longer than 20 characters fail.
        RuleFor(x => x.PhoneNumber).MaximumLength(20);

        // When an email is supplied it must be a valid address and bounded in length.
        // `.When(notEmpty)` avoids failing on the default empty string.
        RuleFor(x => x.Email)
            .MaximumLength(300)
            .EmailAddress()
            .When(x => !string.IsNullOrWhiteSpace(x.Email));
    }
}

// ── Handler ────────────────────────────────────────────────────────────────────
public class CreateContactCommandHandler : IRequestHandler<CreateContactCommand, ContactDto>
{
    private readonly IApplicationDbContext _db;

    public CreateContactCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<ContactDto> Handle(
        CreateContactCommand request, CancellationToken cancellationToken)
    {
        var contact = new Contact(
            request.CompanyId,
            request.Name,
            request.PhoneNumber,
            request.Email,
            request.Notes,
            request.LinkedLedgerId,
            request.OptInMarketing);

        _db.Contacts.Add(contact);
        // Saving before building the DTO means the returned values are read from the entity once
        // it is stored, not copied from the request.
        await _db.SaveChangesAsync(cancellationToken);

        return new ContactDto(
            contact.Id,
            contact.Name,
            contact.PhoneNumber,
            contact.Email,
            contact.Notes,
            contact.LinkedLedgerId,
            contact.OptInMarketing);
    }
}
