/*
 * Lists the offers a signed-in party user may use today. The request carries no fields, so the
 * handler resolves the caller to a user row and then to that user's party ledger. It takes the
 * company from the ledger, not from the request. Each link in that chain must exist, or an
 * exception is thrown before any offer is read.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Features.Loyalty.Dtos;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Queries;

/// <summary>
/// Active offers for the party user's tenant (Company Scoping), filtered by date window.
/// </summary>
public record GetPartyActiveOffersQuery : IRequest<IReadOnlyList<PartyOfferDto>>;

public class GetPartyActiveOffersQueryHandler : IRequestHandler<GetPartyActiveOffersQuery, IReadOnlyList<PartyOfferDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetPartyActiveOffersQueryHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<IReadOnlyList<PartyOfferDto>> Handle(GetPartyActiveOffersQuery request, CancellationToken cancellationToken)
    {
        // A caller with no user id is refused as unauthorized. An id with no matching user row
        // fails as not found.
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException("Authentication required.");
        var user = await _db.Users.AsNoTracking()
                       .FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
                   ?? throw new NotFoundException(nameof(ApplicationUser), userId);

        // A user without a party ledger is refused outright rather than shown an empty list.
        var ledgerId = user.PartyLedgerId ?? throw new UnauthorizedAccessException("User is not linked to a party ledger account.");
        var ledger = await _db.Ledgers.AsNoTracking()
                         .FirstOrDefaultAsync(l => l.Id == ledgerId, cancellationToken)
                     ?? throw new NotFoundException(nameof(Ledger), ledgerId);

        // Read once, so both date bounds below are compared against the same day.
        var today = BusinessClock.Today;

        // Inactive offers are dropped whatever their dates. Both bounds are inclusive, and a
        // missing bound leaves that side open. An offer with no ValidFrom and a ValidTo equal to
        // today is still returned. One whose ValidTo was yesterday is excluded.
        return await _db.Offers.AsNoTracking()
            .Where(o => o.CompanyId == ledger.CompanyId && o.IsActive)
            .Where(o => !o.ValidFrom.HasValue || o.ValidFrom.Value <= today)
            .Where(o => !o.ValidTo.HasValue || o.ValidTo.Value >= today)
            .OrderBy(o => o.Title)
            .Select(o => new PartyOfferDto(
                o.Id,
                o.Title,
                o.Description,
                o.DiscountType,
                o.DiscountValue,
                o.MiselvaVanmount,
                o.ValidTo))
            .ToListAsync(cancellationToken);
    }
}
