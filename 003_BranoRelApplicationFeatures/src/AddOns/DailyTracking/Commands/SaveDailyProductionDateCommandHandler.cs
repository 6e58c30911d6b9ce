/*
 * Saves production quantities for many items on a single date and returns that date's summary. It
 * checks item ownership and loads the existing rows for the date and requested items, keyed by
 * stock item. Each input then updates its row, or adds a row when the quantity is positive. After
 * one save, it sends GetDailyProductionDateLogQuery through the mediator to build the result.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.DailyTracking.Dtos;
using BranoRel.Application.Features.AddOns.DailyTracking.Queries;
using BranoRel.Domain.Entities.AddOns;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Commands;

public class SaveDailyProductionDateCommandHandler
    : IRequestHandler<SaveDailyProductionDateCommand, DailyProductionDateSummaryDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IMediator _mediator;

    public SaveDailyProductionDateCommandHandler(IApplicationDbContext db, IMediator mediator)
    {
        _db = db;
        _mediator = mediator;
    }

    public async Task<DailyProductionDateSummaryDto> Handle(
        SaveDailyProductionDateCommand request, CancellationToken cancellationToken)
    {
        var itemIds = request.Items.Select(i => i.StockItemId).Distinct().ToList();
        await DailyTrackingItemGuard.EnsureItemsBelongAsync(_db, request.CompanyId, itemIds, cancellationToken);

        var existing = await _db.AddOnDailyProductions
            .Where(p => p.CompanyId == request.CompanyId &&
                        p.Date == request.Date &&
                        itemIds.Contains(p.StockItemId))
            .ToListAsync(cancellationToken);

        // ToDictionary throws on a duplicate key, so this assumes one production row per company,
        // date and stock item.
        var lookup = existing.ToDictionary(p => p.StockItemId);

        foreach (var input in request.Items)
        {
            if (lookup.TryGetValue(input.StockItemId, out var existingRow))
            {
                existingRow.UpdateQuantity(input.QuantityProduced, input.Notes);
            }
            else if (input.QuantityProduced > 0)
            {
                var row = new AddOnDailyProduction(
                    request.CompanyId,
                    request.Date,
                    input.StockItemId,
                    input.QuantityProduced,
                    input.Notes);

                _db.AddOnDailyProductions.Add(row);
            }
        }

        await _db.SaveChangesAsync(cancellationToken);

        // The summary is queried after SaveChangesAsync, so it includes the quantities just
        // written.
        return await _mediator.Send(new GetDailyProductionDateLogQuery(request.CompanyId, request.Date), cancellationToken);
    }
}
