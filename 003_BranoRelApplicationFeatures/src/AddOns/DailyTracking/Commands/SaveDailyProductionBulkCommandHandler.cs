/*
 * Upserts a grid of daily production cells for one company, each cell identified by a date and a
 * stock item. It loads existing rows whose date and item both appear in the request and indexes
 * them by the (Date, StockItemId) pair. It then updates matching rows, or adds a new row when the
 * cell has a positive quantity, and saves everything in one call.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.DailyTracking.Dtos;
using BranoRel.Domain.Entities.AddOns;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Commands;

public class SaveDailyProductionBulkCommandHandler : IRequestHandler<SaveDailyProductionBulkCommand, bool>
{
    private readonly IApplicationDbContext _db;

    public SaveDailyProductionBulkCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<bool> Handle(SaveDailyProductionBulkCommand request, CancellationToken cancellationToken)
    {
        // An empty batch returns true without calling the guard or touching the database.
        if (request.Entries.Count == 0)
            return true;

        await DailyTrackingItemGuard.EnsureItemsBelongAsync(_db, request.CompanyId, request.Entries.Select(e => e.StockItemId), cancellationToken);

        var dates = request.Entries.Select(e => e.Date).Distinct().ToList();
        var itemIds = request.Entries.Select(e => e.StockItemId).Distinct().ToList();

        // The filter crosses all requested dates with all requested items, so rows for pairs not
        // in the request may load too; they simply go unused.
        var existing = await _db.AddOnDailyProductions
            .Where(p => p.CompanyId == request.CompanyId &&
                        dates.Contains(p.Date) &&
                        itemIds.Contains(p.StockItemId))
            .ToListAsync(cancellationToken);

        var lookup = existing.ToDictionary(p => (p.Date, p.StockItemId));

        foreach (var cell in request.Entries)
        {
            if (lookup.TryGetValue((cell.Date, cell.StockItemId), out var existingRow))
            {
                existingRow.UpdateQuantity(cell.QuantityProduced, cell.Notes);
            }
            else if (cell.QuantityProduced > 0)
            {
                var row = new AddOnDailyProduction(
                    request.CompanyId,
                    cell.Date,
                    cell.StockItemId,
                    cell.QuantityProduced,
                    cell.Notes);

                _db.AddOnDailyProductions.Add(row);
            }
        }

        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }
}
