/*
 * Creates or updates one company's preference for a stock item with a full set of specifications
 * and returns it as an ItemPreferenceDto. An existing preference has all its specs replaced, and
 * its favourite flag changes only when it differs from the request. Otherwise the handler confirms
 * the stock item belongs to the company and adds a new preference built from the request. After
 * saving, it reads the stock item's name with a separate query and builds the DTO from the
 * entity's values.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.DailyTracking.Dtos;
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Commands;

public class UpdateItemPreferenceCommandHandler : IRequestHandler<UpdateItemPreferenceCommand, ItemPreferenceDto>
{
    private readonly IApplicationDbContext _db;

    public UpdateItemPreferenceCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<ItemPreferenceDto> Handle(UpdateItemPreferenceCommand request, CancellationToken cancellationToken)
    {
        var pref = await _db.AddOnItemPreferences
            .Include(p => p.StockItem)
            .FirstOrDefaultAsync(p => p.CompanyId == request.CompanyId &&
                                      p.StockItemId == request.StockItemId, cancellationToken);

        if (pref != null)
        {
            pref.UpdateSpecs(
                request.ItemType,
                request.PcsInBox,
                request.PackingType,
                request.BundleWeight,
                request.Uom,
                request.PcsInKg,
                request.MinOrderLevel,
                request.StandardCostRate,
                request.DisplayOrder);
            if (pref.IsFavourite != request.IsFavourite)
                pref.ToggleFavourite(request.IsFavourite);
        }
        else
        {
            // Only a stock item owned by the requesting company can receive a new preference;
            // anything else throws NotFoundException before any write.
            var itemExists = await _db.StockItems.AnyAsync(
                s => s.Id == request.StockItemId && s.CompanyId == request.CompanyId,
                cancellationToken);
            if (!itemExists)
                throw new NotFoundException(nameof(StockItem), request.StockItemId);

            pref = new AddOnItemPreference(
                request.CompanyId,
                request.StockItemId,
                request.IsFavourite,
                request.ItemType,
                request.PcsInBox,
                request.PackingType,
                request.BundleWeight,
                request.Uom,
                request.PcsInKg,
                request.MinOrderLevel,
                request.StandardCostRate,
                request.DisplayOrder);

            _db.AddOnItemPreferences.Add(pref);
        }

        await _db.SaveChangesAsync(cancellationToken);

        // The name is read with its own query after the save, so the update branch and the create
        // branch both get it the same way.
        var stockItem = await _db.StockItems
            .FirstOrDefaultAsync(s => s.Id == request.StockItemId && s.CompanyId == request.CompanyId,
                cancellationToken);

        // If the stock item cannot be found, the name falls back to "Item", and the third field is
        // always null. PcsInBundle and ExpectedBoxes are read from the entity rather than from the
        // request.
        return new ItemPreferenceDto(
            pref.StockItemId,
            stockItem?.Name ?? "Item",
            null,
            pref.IsFavourite,
            pref.ItemType,
            pref.PcsInBox,
            pref.PackingType,
            pref.BundleWeight,
            pref.Uom,
            pref.PcsInKg,
            pref.PcsInBundle,
            pref.ExpectedBoxes,
            pref.MinOrderLevel,
            pref.StandardCostRate,
            pref.DisplayOrder);
    }
}
