/*
 * Creates or updates a contact keyed on company and phone number. The validator checks only the
 * company, the name and the phone length. The handler may find a match, then either updates it or
 * adds a new Contact, saves once, and maps the result to a ContactDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Contacts.Dtos;
using BranoRel.Domain.Entities.Accounting;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Contacts.Commands;

// ── Command ────────────────────────────────────────────────────────────────────
// Upsert semantics: if a non-empty phone number is supplied AND a contact
// already exists for that (company, phone) pair, that contact is updated in place;
// otherwise a new contact is created.
public record UpsertContactCommand(
    Guid   CompanyId,
    string Name,
    string? PhoneNumber,
    string? Email,
    bool   OptInMarketing) : IRequest<ContactDto>, ICompanyScopedRequest;

// ── Validator ──────────────────────────────────────────────────────────────────
public class UpsertContactCommandValidator : AbstractValidator<UpsertContactCommand>
{
    public UpsertContactCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.PhoneNumber).MaximumLength(20);
    }
}

// ── Handler ────────────────────────────────────────────────────────────────────
public class UpsertContactCommandHandler : IRequestHandler<UpsertContactCommand, ContactDto>
{
    private readonly IApplicationDbContext _db;

    public UpsertContactCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<ContactDto> Handle(
        UpsertContactCommand request, CancellationToken cancellationToken)
    {
        Contact? existing = null;

        // A null, empty or whitespace-only phone skips the lookup, so such requests always create
        // a new contact.
        if (!string.IsNullOrWhiteSpace(request.PhoneNumber))
        {
            // The phone is compared as given, with no normalizing, so "555 0100" and "5550100"
            // count as different numbers and the second request creates another contact.
            existing = await _db.Contacts.FirstOrDefaultAsync(
                c => c.CompanyId   == request.CompanyId &&
                     c.PhoneNumber == request.PhoneNumber,
                cancellationToken);
        }

        if (existing is not null)
        {
            // The command carries no notes or ledger link, so the contact's current values are
            // passed back to keep them unchanged. Name, email and opt-in come straight from the
            // request, including a null email.
            existing.Update(
                request.Name,
                request.PhoneNumber,
                request.Email,
                existing.Notes,
                existing.LinkedLedgerId,
                request.OptInMarketing);
        }
        else
        {
            existing = new Contact(
                request.CompanyId,
                request.Name,
                request.PhoneNumber,
                request.Email,
                notes: null,
                linkedLedgerId: null,
                optInMarketing: request.OptInMarketing);
            _db.Contacts.Add(existing);
        }

        // One save covers both branches: the tracked update or the pending insert.
        await _db.SaveChangesAsync(cancellationToken);

        return new ContactDto(
            existing.Id,
            existing.Name,
            existing.PhoneNumber,
            existing.Email,
            existing.Notes,
            existing.LinkedLedgerId,
            existing.OptInMarketing);
    }
}
