/*
 * The current user is resolved to their party ledger, and its company scopes the item list. Rates
 * come from a separate pricing query sent through the mediator, favorites from a single query.
 * Both are merged with the items in memory, so a fixed number of database round trips are made
 * regardless of item count.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PartyPortal.Dtos;
using BranoRel.Domain.Entities.PartyPortal;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PartyPortal.Queries;

// Lists the active stock items of a party's company, each with the rate resolved from the
// customer's active pricing (price list rate, otherwise last billed rate, otherwise the item's
// SalesRate) and a flag for whether the item is in their favorites. Ordered by item name.

public record GetPartyOrderableItemsQuery() : IRequest<IReadOnlyList<PartyOrderableItemDto>>;

public class GetPartyOrderableItemsQueryHandler : IRequestHandler<GetPartyOrderableItemsQuery, IReadOnlyList<PartyOrderableItemDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly ISender _sender;

    public GetPartyOrderableItemsQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser, ISender sender)
    {
        _db = db;
        _currentUser = currentUser;
        _sender = sender;
    }

    public async Task<IReadOnlyList<PartyOrderableItemDto>> Handle(GetPartyOrderableItemsQuery request, CancellationToken cancellationToken)
    {
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException("Authentication required.");
        // The user record is needed to read PartyLedgerId, so a missing user is an error.
        var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
            ?? throw new NotFoundException(nameof(BranoRel.Domain.Entities.Identity.ApplicationUser), userId);

        // Only users linked to a ledger may browse items.
        var ledgerId = user.PartyLedgerId ?? throw new UnauthorizedAccessException("User is not linked to a party ledger account.");
        var ledger = await _db.Ledgers.AsNoTracking().FirstOrDefaultAsync(l => l.Id == ledgerId, cancellationToken)
            ?? throw new NotFoundException(nameof(BranoRel.Domain.Entities.Accounting.Ledger), ledgerId);

        // Units are loaded in the same query so the symbol is available for each item.
        var items = await _db.StockItems
            .AsNoTracking()
            .Include(s => s.Unit)
            .AsSingleQuery()
            .Where(s => s.CompanyId == ledger.CompanyId && s.IsActive)
            .OrderBy(s => s.Name)
            .ToListAsync(cancellationToken);

        // Pricing for the whole company and customer is fetched once here rather than per item.
        var pricing = await _sender.Send(
            new BranoRel.Application.Features.PriceLists.Queries.GetCustomerActivePricingQuery(ledger.CompanyId, ledger.Id), cancellationToken);

        var favoriteIds = await _db.PartyFavoriteItems.AsNoTracking()
            .Where(f => f.CompanyId == ledger.CompanyId && f.LedgerId == ledger.Id)
            .Select(f => f.StockItemId)
            .ToListAsync(cancellationToken);
        // A set makes the favorite check for each item a constant-time lookup.
        var favoriteSet = favoriteIds.ToHashSet();

        return items.Select(s =>
        {
            // An item missing from the price list leaves priceListRate at its default, and the
            // resolver decides the fallback.
            pricing.ItemRates.TryGetValue(s.Id, out var priceListRate);
            // LastBilledRates may be null; that is treated as no last billed rate for every item.
            decimal? lastBilledRate = pricing.LastBilledRates != null && pricing.LastBilledRates.TryGetValue(s.Id, out var lb) ? lb : null;
            // The resolver returns both the rate and a source name; the DTO flag below is true
            // only for the "PriceList" source.
            var (priceToApply, rateSource) = BranoRel.Application.Features.PriceLists.Queries.OrderRateResolver.Resolve(priceListRate, lastBilledRate, s.SalesRate);
            return new PartyOrderableItemDto(
                s.Id,
                s.Name,
                s.Unit?.Symbol,
                s.HsnCode,
                s.GstRatePercent,
                priceToApply,
                rateSource == "PriceList",
                favoriteSet.Contains(s.Id),
                rateSource);
        }).ToList();
    }
}
