/*
 * Applies a batch of item specification edits for one company and returns the refreshed conversion
 * matrix. Handle first passes the distinct stock item ids to
 * DailyTrackingItemGuard.EnsureItemsBelongAsync before anything is written. It then loads the
 * company's existing preferences for those items into a dictionary keyed by stock item id. Each
 * input either updates its tracked preference or creates and registers a new one. All changes are
 * committed in a single SaveChangesAsync call, and only then is GetItemConversionMatrixQuery sent
 * through the mediator, so the returned list reflects what was saved.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.DailyTracking.Dtos;
using BranoRel.Application.Features.AddOns.DailyTracking.Queries;
using BranoRel.Domain.Entities.AddOns;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Commands;

public class SaveConversionMatrixBulkCommandHandler : IRequestHandler<SaveConversionMatrixBulkCommand, List<ItemConversionMatrixItemDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly IMediator _mediator;

    public SaveConversionMatrixBulkCommandHandler(IApplicationDbContext db, IMediator mediator)
    {
        _db = db;
        _mediator = mediator;
    }

    public async Task<List<ItemConversionMatrixItemDto>> Handle(
        SaveConversionMatrixBulkCommand request, CancellationToken cancellationToken)
    {
        var itemIds = request.Items.Select(i => i.StockItemId).Distinct().ToList();
        await DailyTrackingItemGuard.EnsureItemsBelongAsync(_db, request.CompanyId, itemIds, cancellationToken);

        // This relies on at most one preference per company and stock item, because
        // ToDictionaryAsync throws if two loaded rows share a StockItemId.
        var existing = await _db.AddOnItemPreferences
            .Where(p => p.CompanyId == request.CompanyId && itemIds.Contains(p.StockItemId))
            .ToDictionaryAsync(p => p.StockItemId, cancellationToken);

        // If an item appears twice in the batch, the first occurrence creates or loads its
        // preference and the last input wins.
        foreach (var input in request.Items)
        {
            if (existing.TryGetValue(input.StockItemId, out var pref))
            {
                pref.UpdateSpecs(
                    input.ItemType,
                    input.PcsInBox,
                    input.PackingType,
                    input.BundleWeight,
                    input.Uom,
                    input.PcsInKg,
                    input.MinOrderLevel,
                    input.StandardCostRate,
                    input.DisplayOrder);
                // ToggleFavourite is called only when the incoming flag differs from the stored
                // one; the spec fields above are always overwritten.
                if (pref.IsFavourite != input.IsFavourite)
                    pref.ToggleFavourite(input.IsFavourite);
            }
            else
            {
                var newPref = new AddOnItemPreference(
                    request.CompanyId,
                    input.StockItemId,
                    input.IsFavourite,
                    input.ItemType,
                    input.PcsInBox,
                    input.PackingType,
                    input.BundleWeight,
                    input.Uom,
                    input.PcsInKg,
                    input.MinOrderLevel,
                    input.StandardCostRate,
                    input.DisplayOrder);
                _db.AddOnItemPreferences.Add(newPref);
                // Adding the new entity to the dictionary is what sends a repeated item in the
                // same batch down the update branch instead of creating a second row.
                existing[input.StockItemId] = newPref;
            }
        }

        await _db.SaveChangesAsync(cancellationToken);

        // The matrix is queried after the save, so it reads the rows just written rather than the
        // state from before the batch.
        var matrixQuery = new GetItemConversionMatrixQuery(request.CompanyId);
        return await _mediator.Send(matrixQuery, cancellationToken);
    }
}
