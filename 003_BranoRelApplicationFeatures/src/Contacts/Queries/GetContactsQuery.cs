/*
 * Returns one company's contacts as DTOs, sorted by name. The handler starts from that company's
 * contacts, narrows them by a trimmed search term when one is given, then projects each row into a
 * ContactDto.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Contacts.Dtos;

namespace BranoRel.Application.Features.Contacts.Queries;

/// <summary>
/// Lists the company's contacts, optionally filtered by <see cref="SearchTerm"/> against the
/// contact's name or phone number. Ordered by name.
/// </summary>
public record GetContactsQuery(Guid CompanyId, string? SearchTerm)
    : IRequest<IReadOnlyCollection<ContactDto>>, ICompanyScopedRequest;

public class GetContactsQueryHandler : IRequestHandler<GetContactsQuery, IReadOnlyCollection<ContactDto>>
{
    private readonly IApplicationDbContext _db;
    public GetContactsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyCollection<ContactDto>> Handle(
        GetContactsQuery request, CancellationToken cancellationToken)
    {
        var query = _db.Contacts.Where(c => c.CompanyId == request.CompanyId);

        // A null, empty or whitespace-only term skips the filter, so every contact of the company
        // is returned; otherwise "  0712 " is searched as "0712".
        if (!string.IsNullOrWhiteSpace(request.SearchTerm))
        {
            var term = request.SearchTerm.Trim();
            // Contacts with no phone number can still match through their name; the null check
            // keeps the phone test to contacts that have one.
            query = query.Where(c => c.Name.Contains(term)
                                     || (c.PhoneNumber != null && c.PhoneNumber.Contains(term)));
        }

        return await query
            .OrderBy(c => c.Name)
            .Select(c => new ContactDto(c.Id, c.Name, c.PhoneNumber, c.Email, c.Notes,
                                        c.LinkedLedgerId, c.OptInMarketing))
            .ToListAsync(cancellationToken);
    }
}
