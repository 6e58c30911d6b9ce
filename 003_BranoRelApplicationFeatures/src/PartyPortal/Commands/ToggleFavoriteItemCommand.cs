using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.PartyPortal;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.PartyPortal.Commands;

/// <summary>
/// Toggles the logged-in party's favourite flag for one stock item — adds the row
/// if absent, removes it if present. Returns the new state (true = now a favourite).
/// </summary>
public record ToggleFavoriteItemCommand(Guid StockItemId) : IRequest<bool>;

public class ToggleFavoriteItemCommandHandler : IRequestHandler<ToggleFavoriteItemCommand, bool>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public ToggleFavoriteItemCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<bool> Handle(ToggleFavoriteItemCommand request, CancellationToken cancellationToken)
    {
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException("Authentication required.");

        // AsNoTracking — we only read the link pointers off the user; the favourite
        // row itself is the only thing that needs change tracking.
        var user = await _db.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Identity.ApplicationUser), userId);

        // Only users linked to a party ledger may keep favourites; the ledger decides both the
        // party and the company.
        if (user.PartyLedgerId is not Guid ledgerId)
        {
            throw new UnauthorizedAccessException("User is not linked to a party ledger account.");
        }

        // AsNoTracking — CompanyId scopes the write to the caller's own tenant; the
        // tracked entity on hand is the favourite row itself.
        var ledger = await _db.Ledgers
            .AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == ledgerId, cancellationToken)
            ?? throw new NotFoundException(nameof(Ledger), ledgerId);

        // Guard against toggling an item that doesn't belong to the party's own tenant.
        var itemExists = await _db.StockItems
            .AsNoTracking()
            .AnyAsync(s => s.Id == request.StockItemId && s.CompanyId == ledger.CompanyId, cancellationToken);
        if (!itemExists)
        {
            throw new NotFoundException(nameof(StockItem), request.StockItemId);
        }

        // FirstOrDefault, not AnyAsync + a second lookup — one query, and keeps the
        // DbContext's change tracker coherent for the Add/Remove calls below.
        var existing = await _db.PartyFavoriteItems
            .FirstOrDefaultAsync(f => f.CompanyId == ledger.CompanyId
                                      && f.LedgerId == ledger.Id
                                      && f.StockItemId == request.StockItemId, cancellationToken);

        // Removing and saving right away returns false, so the caller gets the new state rather
        // than the old one.
        if (existing is not null)
        {
            _db.PartyFavoriteItems.Remove(existing);
            await _db.SaveChangesAsync(cancellationToken);
            return false;
        }

        // Two toggles running at the same moment can both miss the row and both add one; only a
        // unique key in the store would stop the second.
        _db.PartyFavoriteItems.Add(new PartyFavoriteItem(ledger.CompanyId, ledger.Id, request.StockItemId));
        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }
}
