/*
 * Sets the favourite flag on a company's preference for one stock item, creating a preference with
 * default specifications when none exists, and returns the flag as saved.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.DailyTracking.Dtos;
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Commands;

public class ToggleItemFavouriteCommandHandler : IRequestHandler<ToggleItemFavouriteCommand, bool>
{
    private readonly IApplicationDbContext _db;

    public ToggleItemFavouriteCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<bool> Handle(ToggleItemFavouriteCommand request, CancellationToken cancellationToken)
    {
        var pref = await _db.AddOnItemPreferences
            .FirstOrDefaultAsync(p => p.CompanyId == request.CompanyId &&
                                      p.StockItemId == request.StockItemId, cancellationToken);

        if (pref != null)
        {
            // IsFavourite is passed on unchanged, including when it is null; what null does is
            // decided inside ToggleFavourite.
            pref.ToggleFavourite(request.IsFavourite);
        }
        else
        {
            // The lookup is scoped to the requesting company, so a new preference is created only
            // for that company's own item; otherwise NotFoundException is thrown.
            var itemExists = await _db.StockItems.AnyAsync(s =>
                s.Id == request.StockItemId && s.CompanyId == request.CompanyId, cancellationToken);
            if (!itemExists)
                throw new NotFoundException(nameof(StockItem), request.StockItemId);

            // When there is no stored preference, a null request means favourite. For example,
            // IsFavourite = null with no row yields true.
            var fav = request.IsFavourite ?? true;
            // New preferences start with type Other, packing "Roll", unit "Kg" and every numeric
            // spec at 0.
            pref = new AddOnItemPreference(
                request.CompanyId,
                request.StockItemId,
                fav,
                itemType: AddOnItemType.Other,
                pcsInBox: 0,
                packingType: "Roll",
                bundleWeight: 0,
                uom: "Kg",
                pcsInKg: 0,
                minOrderLevel: 0,
                standardCostRate: 0,
                displayOrder: 0);

            _db.AddOnItemPreferences.Add(pref);
        }

        await _db.SaveChangesAsync(cancellationToken);
        return pref.IsFavourite;
    }
}
